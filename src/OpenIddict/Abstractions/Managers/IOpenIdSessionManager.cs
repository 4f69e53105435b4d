using System.ComponentModel.DataAnnotations;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Managers;

/// <summary>
/// Session manager modeled on the OpenIddict manager shape. Sessions are passed as object, so each
/// implementation resolves them to its own session type.
/// </summary>
public interface IOpenIdSessionManager
{
    /// <summary>
    /// Counts every stored session with no filter applied. Use the overload that takes a query to
    /// count a subset.
    /// </summary>
    ValueTask<long> CountAsync (CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified query and returns the number of sessions that were retrieved.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The number of sessions that were retrieved by the query.</returns>
    ValueTask<long> CountAsync<TResult> (Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new session based on the specified descriptor.
    /// </summary>
    /// <param name="descriptor">The descriptor used to create the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the session.</returns>
    ValueTask<object> CreateAsync (OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new session.
    /// </summary>
    /// <param name="session">The session to create.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask CreateAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an existing session.
    /// </summary>
    /// <param name="session">The session to delete.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask DeleteAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the list of sessions corresponding to the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="status">The session status.</param>
    /// <param name="providerName">The provider associated with the session.</param>
    /// <param name="providerSessionId">The provider-specific session id associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The sessions corresponding to the specified parameters.</returns>
    IAsyncEnumerable<object> FindAsync (string? subject, string? status,
        string? providerName, string? providerSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a session using its unique identifier.
    /// </summary>
    /// <param name="identifier">The unique identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the session corresponding to the specified unique identifier.</returns>
    ValueTask<object> FindByIdAsync (string identifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the sessions associated with the specified subject.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The sessions corresponding to the specified subject.</returns>
    IAsyncEnumerable<object> FindBySubjectAsync (string subject,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the object from the database matching the specified query.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The object returned by the database from the specified query.</returns>
    ValueTask<TResult> GetAsync<TResult> (Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the object from the database matching the specified query.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state that will be passed to the query delegate.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The object returned by the database from the specified query.</returns>
    ValueTask<TResult> GetAsync<TState, TResult> (Func<IQueryable<object>, TState, IQueryable<TResult>> query, TState state,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the creation date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the creation date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetCreationDateAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the expiration date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the expiration date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetExpirationDateAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the last activity associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>
    /// The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
    /// whose result returns the last activity associated with the session.
    /// </returns>
    ValueTask<DateTimeOffset?> GetLastActivityAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the unique identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the unique identifier associated with the session.</returns>
    ValueTask<string> GetIdAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the geolocation information associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>
    /// The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result 
    /// returns the geolocation information associated with the session, <see cref="GeoLocation"/>.
    /// </returns>
    ValueTask<GeoLocation> GetGeoLocationAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the user agent associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>
    /// The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result 
    /// returns the user agent string associated with the session, typically the HTTP 'User-Agent' header.
    /// </returns>
    ValueTask<string> GetUserAgentAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the redemption date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the redemption date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetRedemptionDateAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the provider name associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the provider name associated with the session.</returns>
    ValueTask<string?> GetProviderNameAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the provider-specific session id of a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the provider-specific session id of the session.</returns>
    ValueTask<string?> GetProviderSessionIdAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the status associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the status associated with the session.</returns>
    ValueTask<string?> GetStatusAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the subject associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the subject associated with the session.</returns>
    ValueTask<string?> GetSubjectAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the application identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the application identifier associated with the session.</returns>
    ValueTask<string?> GetApplicationIdAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines whether a session has the specified status.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="status">The status.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns><c>true</c> if the session has the specified status, <c>false</c> otherwise.</returns>
    ValueTask<bool> HasStatusAsync (object session, string status,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all the sessions.
    /// </summary>
    /// <param name="count">The number of results to return.</param>
    /// <param name="offset">The number of results to skip.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The sessions.</returns>
    IAsyncEnumerable<object> ListAsync (int? count = null, int? offset = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all the sessions matching the specified query.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The sessions corresponding to the specified query.</returns>
    IAsyncEnumerable<TResult> ListAsync<TResult> (Func<IQueryable<object>, IQueryable<TResult>>query,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all the sessions matching the specified query.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state that will be passed to the query delegate.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The sessions corresponding to the specified query.</returns>
    IAsyncEnumerable<TResult> ListAsync<TState, TResult> (Func<IQueryable<object>, TState, IQueryable<TResult>> query,
        TState? state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Populates the session instance using the specified descriptor.
    /// </summary>
    /// <param name="descriptor">The descriptor used to create the session.</param>
    /// <param name="session">The session to populate.</param>        
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask PopulateAsync (OpenIdSessionDescriptor descriptor, object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Populates the session instance using the specified descriptor.
    /// </summary>
    /// <param name="session">The session to populate.</param>
    /// <param name="descriptor">The descriptor used to create the session.</param>        
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask PopulateAsync (object session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes expired or revoked sessions from the sessions database.
    /// Sessions that were created after the threshold should never be deleted.
    /// </summary>
    /// <param name="threshold">The date that sessions must be older than to be pruned.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the number of sessions removed from the database.</returns>
    ValueTask<long> PruneAsync (DateTimeOffset threshold, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes sessions that match the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="status">The session status.</param>
    /// <param name="providerName">The provider associated with the session.</param>
    /// <param name="providerSessionId">The provider-specific session id associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the number of sessions that were revoked.</returns>
    ValueTask<long> RevokeAsync (string? subject, string? status,
        string? providerName, string? providerSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes the sessions that correspond to the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation, whose result returns the number of sessions that were revoked.</returns>
    ValueTask<long> RevokeBySubjectAsync (string subject,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to marks the specified session as redeemed.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns><c>true</c> if the session was successfully marked as redeemed, <c>false</c> otherwise.</returns>
    ValueTask<bool> TryRedeemAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to marks the specified session as rejected.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns><c>true</c> if the session was successfully marked as rejected, <c>false</c> otherwise.</returns>
    ValueTask<bool> TryRejectAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tries to marks the specified session as revoked.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns><c>true</c> if the session was successfully marked as revoked, <c>false</c> otherwise.</returns>
    ValueTask<bool> TryRevokeAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    /// <param name="session">The session to update.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask UpdateAsync (object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    /// <param name="session">The session to update.</param>
    /// <param name="descriptor">The descriptor used to update the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask UpdateAsync (object session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates a session to ensure the values it contains are valid and consistent.
    /// </summary>
    /// <param name="session">The session to validate.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The validation results.</returns>
    IAsyncEnumerable<ValidationResult> ValidateAsync (object session,
        CancellationToken cancellationToken = default);
}
