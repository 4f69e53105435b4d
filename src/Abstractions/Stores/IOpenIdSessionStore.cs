using OpenIddict.Abstractions;
using System.Security;

namespace Dalrazo.OpenId.Abstractions.Stores;

/// <summary>
/// Typed session persistence. The nullable filters in FindAsync and RevokeAsync allow a null to be
/// passed for a filter.
/// </summary>
public interface IOpenIdSessionStore<TSession>
    where TSession : class
{
    /// <summary>
    /// Gets the number of sessions that exist.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions.</returns>
    ValueTask<long> CountAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Executes the specified query and returns the number of sessions that were found.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions corresponding to the specified query.</returns>
    ValueTask<long> CountAsync<TResult>(Func<IQueryable<TSession>, IQueryable<TResult>> query, CancellationToken cancellationToken);

    /// <summary>
    /// Creates a new session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask CreateAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Removes an existing session.
    /// </summary>
    /// <param name="session">The session to delete.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask DeleteAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the list of sessions corresponding to the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="status">The status associated with the session.</param>
    /// <param name="providerName">The provider name associated with the session.</param>
    /// <param name="providerSessionId">The provider session identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The sessions corresponding to the specified parameters.</returns>
    IAsyncEnumerable<TSession> FindAsync(string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves a session using its unique identifier.
    /// </summary>
    /// <param name="identifier">The unique identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The session corresponding to the identifier.</returns>
    ValueTask<TSession?> FindByIdAsync(string identifier, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the list of sessions corresponding to the specified subject.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The sessions associated with the specified subject.</returns>
    IAsyncEnumerable<TSession> FindBySubjectAsync(string subject, CancellationToken cancellationToken);

    /// <summary>
    /// Executes the specified query and returns the first element.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state to pass to the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The first element returned when executing the query.</returns>
    ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<TSession>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the creation date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The creation date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetCreationDateAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the expiration date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The expiration date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetExpirationDateAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the unique identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The unique identifier associated with the session.</returns>
    ValueTask<string?> GetIdAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the redemption date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The redemption date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetRedemptionDateAsync(TSession session, CancellationToken cancellationToken);


    /// <summary>
    /// Retrieves the status associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The status associated with the session.</returns>
    ValueTask<string?> GetStatusAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the subject associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The subject associated with the session.</returns>
    ValueTask<string?> GetSubjectAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the application identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The application identifier associated with the session.</returns>
    ValueTask<string?> GetApplicationIdAsync(TSession session, CancellationToken cancellationToken);
    /// <summary>
    /// Retrieves the provider name associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The provider name associated with the session.</returns>
    ValueTask<string?> GetProviderNameAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the provider session identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The provider session identifier associated with the session.</returns>
    ValueTask<string?> GetProviderSessionIdAsync(TSession session, CancellationToken cancellationToken);

    /// <summary>
    /// Instantiates a new session.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The new session instance.</returns>
    ValueTask<TSession> InstantiateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves the list of sessions.
    /// </summary>
    /// <param name="count">The number of results to return.</param>
    /// <param name="offset">The number of results to skip.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The sessions found.</returns>
    IAsyncEnumerable<TSession> ListAsync(int? count, int? offset, CancellationToken cancellationToken);

    /// <summary>
    /// Executes the specified query and returns all the corresponding elements.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state to pass to the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The elements returned when executing the specified query.</returns>
    IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<TSession>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the sessions that are no longer valid.
    /// </summary>
    /// <param name="threshold">The date and time used to identify sessions that are no longer valid.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions that were removed.</returns>
    ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken);

    /// <summary>
    /// Revokes the sessions corresponding to the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="status">The status associated with the session.</param>
    /// <param name="providerName">The provider name associated with the session.</param>
    /// <param name="providerSessionId">The provider session identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions that were revoked.</returns>
    ValueTask<long> RevokeAsync(string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken);

    /// <summary>
    /// Revokes the sessions corresponding to the specified subject.
    /// </summary>
    /// <param name="subject">The subject associated with the sessions.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions that were revoked.</returns>
    ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the creation date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="date">The creation date associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetCreationDateAsync(TSession session, DateTimeOffset? date, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the expiration date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="date">The expiration date associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetExpirationDateAsync(TSession session, DateTimeOffset? date, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the redemption date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="date">The redemption date associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetRedemptionDateAsync(TSession session, DateTimeOffset? date, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the status associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="status">The status associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetStatusAsync(TSession session, string? status, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the subject associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetSubjectAsync(TSession session, string? subject, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the application associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="identifier">The unique identifier associated with the application.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetApplicationIdAsync(TSession session, string? identifier, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the provider name associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="providerName">The provider name associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetProviderNameAsync(TSession session, string? providerName, CancellationToken cancellationToken);

    /// <summary>
    /// Sets the provider session identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="providerSessionId">The provider session identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask SetProviderSessionIdAsync(TSession session, string? providerSessionId, CancellationToken cancellationToken);

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    /// <param name="session">The session to update.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask UpdateAsync(TSession session, CancellationToken cancellationToken);

}
