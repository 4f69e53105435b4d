/*
 * Declares a cache for session objects of any reference type, with add and remove calls plus
 * asynchronous lookups by identifier, by subject, or by subject, status, provider name and
 * provider session identifier together.
 */
namespace Dalrazo.OpenId.Abstractions.Cache;
public interface IOpenIdSessionCache<TSession>
    where TSession : class
{
    ValueTask AddAsync(TSession session, CancellationToken cancellationToken);
    /// <summary>
    /// The four filter strings are non-nullable here, unlike the nullable filters on the session
    /// manager and store.
    /// </summary>
    IAsyncEnumerable<TSession> FindAsync(string subject, string status, string providerName, string providerSessionId, CancellationToken cancellationToken);
    ValueTask<TSession?> FindByIdAsync(string identifier, CancellationToken cancellationToken);
    IAsyncEnumerable<TSession> FindBySubjectAsync(string subject, CancellationToken cancellationToken);
    ValueTask RemoveAsync(TSession session, CancellationToken cancellationToken);
}
