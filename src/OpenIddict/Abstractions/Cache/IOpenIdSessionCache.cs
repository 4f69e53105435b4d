/*
 * Cache contract for sessions of any reference type, separate from OpenIddict's cache interfaces,
 * with add, remove and lookups by id, by subject or by several optional filters.
 */
namespace Dalrazo.OpenId.OpenIddict.Abstractions.Cache;

public interface IOpenIdSessionCache<TSession> where TSession : class
{
    ValueTask AddAsync (TSession session, CancellationToken cancellationToken);

    IAsyncEnumerable<TSession> FindAsync (string? subject, string? status,
        string? providerName, string? providerSessionId, CancellationToken cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must handle a miss.
    /// </summary>
    ValueTask<TSession?> FindByIdAsync (string identifier, CancellationToken cancellationToken);

    IAsyncEnumerable<TSession?> FindBySubjectAsync (string subject,
        CancellationToken cancellationToken);

    ValueTask RemoveAsync (TSession session, CancellationToken cancellationToken);
}
