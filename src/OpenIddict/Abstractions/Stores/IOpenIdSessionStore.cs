/*
 * Declares the persistence contract for session entities of any reference type TSession, so
 * callers read and change a session only through store methods instead of its members. Every
 * session attribute except the identifier has a matching Get and Set method that takes the session
 * instance, and CreateAsync, UpdateAsync and DeleteAsync take that same instance. Lookups come in
 * three forms: fixed filters (FindAsync, FindByIdAsync, FindBySubjectAsync), paging (ListAsync)
 * and caller-supplied IQueryable delegates (CountAsync, GetAsync, ListAsync). The bulk operations
 * PruneAsync and RevokeAsync return a long instead of sessions.
 */
namespace Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

using Dalrazo.OpenId.Modelos.Dominio;

public interface IOpenIdSessionStore<TSession> where TSession : class
{
    ValueTask<long> CountAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The query delegate receives the store's IQueryable of sessions and may project it to any
    /// TResult before counting, and the count comes back as a long.
    /// </summary>
    ValueTask<long> CountAsync<TResult>(Func<IQueryable<TSession>, IQueryable<TResult>> query, CancellationToken cancellationToken);

    ValueTask CreateAsync(TSession session, CancellationToken cancellationToken);

    ValueTask DeleteAsync(TSession session, CancellationToken cancellationToken);

    IAsyncEnumerable<TSession> FindAsync(string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken);

    ValueTask<TSession?> FindByIdAsync(string identifier, CancellationToken cancellationToken);

    IAsyncEnumerable<TSession> FindBySubjectAsync(string subject, CancellationToken cancellationToken);

    /// <summary>
    /// The state value is handed to the query delegate together with the IQueryable, so the
    /// delegate can read its inputs from that argument; the TResult? return type lets the result be
    /// absent.
    /// </summary>
    ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<TSession>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken);

    ValueTask<DateTimeOffset?> GetCreationDateAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<DateTimeOffset?> GetExpirationDateAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<DateTimeOffset?> GetLastActivityAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Only read access to the identifier is declared, since there is no SetIdAsync, so the id is
    /// never assigned through this contract.
    /// </summary>
    ValueTask<string?> GetIdAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// This getter and GetUserAgentAsync give their cancellation token a default value, unlike the
    /// other getters.
    /// </summary>
    ValueTask<GeoLocation?> GetGeoLocationAsync(TSession session, CancellationToken cancellationToken = default);

    ValueTask<string?> GetUserAgentAsync(TSession session, CancellationToken cancellationToken = default);

    ValueTask<DateTimeOffset?> GetRedemptionDateAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<string?> GetStatusAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<string?> GetSubjectAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<string?> GetApplicationIdAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<string?> GetProviderNameAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<string?> GetProviderSessionIdAsync(TSession session, CancellationToken cancellationToken);

    ValueTask<TSession> InstantiateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Both count and offset are nullable, so either paging argument may be left out.
    /// </summary>
    IAsyncEnumerable<TSession> ListAsync(int? count, int? offset, CancellationToken cancellationToken);

    IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<TSession>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken);

    ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same four nullable filters as FindAsync but returns a long instead of the matching
    /// sessions.
    /// </summary>
    ValueTask<long> RevokeAsync(string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken);

    ValueTask<long> RevokeBySubjectAsync(string? subject, CancellationToken cancellationToken = default);

    ValueTask SetGeoLocationAsync(TSession session, GeoLocation geoLocation, CancellationToken cancellationToken);

    ValueTask SetUserAgentAsync(TSession session, string? userAgent, CancellationToken cancellationToken);

    ValueTask SetCreationDateAsync(TSession session, DateTimeOffset? date, CancellationToken cancellationToken);

    ValueTask SetExpirationDateAsync(TSession session, DateTimeOffset? date, CancellationToken cancellationToken);

    ValueTask SetRedemptionDateAsync(TSession session, DateTimeOffset? date, CancellationToken cancellationToken);

    ValueTask SetLastActivityAsync(TSession session, DateTimeOffset? date, CancellationToken cancellationToken);

    ValueTask SetStatusAsync(TSession session, string? status, CancellationToken cancellationToken);

    ValueTask SetSubjectAsync(TSession session, string? subject, CancellationToken cancellationToken);

    ValueTask SetApplicationIdAsync(TSession session, string? identifier, CancellationToken cancellationToken);

    ValueTask SetProviderNameAsync(TSession session, string? providerName, CancellationToken cancellationToken);

    ValueTask SetProviderSessionIdAsync(TSession session, string? providerSessionId, CancellationToken cancellationToken);

    ValueTask UpdateAsync(TSession session, CancellationToken cancellationToken);
}
