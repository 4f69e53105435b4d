using OpenIddict.Abstractions;
using Dalrazo.OpenId.Abstractions.Descriptors;
using Dalrazo.OpenId.Models;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Text.Json;

namespace Dalrazo.OpenId.Abstractions.Managers;
/// <summary>
/// Untyped session manager. Sessions are passed as object, in the manner of OpenIddict managers, so
/// hosts can swap the entity type.
/// </summary>
public interface IOpenIdSessionManager 
{
    /// <summary>
    /// Gets the number of sessions that exist.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions.</returns>
    ValueTask<long> CountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified query and returns the number of sessions that were found.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions corresponding to the specified query.</returns>

    ValueTask<long> CountAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new session.
    /// </summary>
    /// <param name="descriptor">The session descriptor.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The created session.</returns>
    ValueTask<object> CreateAsync(OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask CreateAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an existing session.
    /// </summary>
    /// <param name="session">The session to delete.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask DeleteAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the list of sessions corresponding to the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="status">The status associated with the session.</param>
    /// <param name="providerName">The provider name associated with the session.</param>
    /// <param name="providerSessionId">The provider session identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The sessions corresponding to the specified parameters.</returns>
    IAsyncEnumerable<object> FindAsync(string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a session using its unique identifier.
    /// </summary>
    /// <param name="identifier">The unique identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The session corresponding to the identifier.</returns>
    ValueTask<object?> FindByIdAsync(string identifier, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the list of sessions corresponding to the specified subject.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The sessions associated with the specified subject.</returns>
    IAsyncEnumerable<object> FindBySubjectAsync(string subject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified query and returns the first element.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The first element returned when executing the query.</returns>
    ValueTask<TResult?> GetAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified query and returns the first element.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state to pass to the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The first element returned when executing the query.</returns>
    ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<object>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the creation date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The creation date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetCreationDateAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the expiration date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The expiration date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetExpirationDateAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the unique identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The unique identifier associated with the session.</returns>
    ValueTask<string?> GetIdAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the redemption date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The redemption date associated with the session.</returns>
    ValueTask<DateTimeOffset?> GetRedemptionDateAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the provider name associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The provider name associated with the session.</returns>
    ValueTask<string?> GetProviderNameAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the provider session identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The provider session identifier associated with the session.</returns>
    ValueTask<string?> GetProviderSessionIdAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the status associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The status associated with the session.</returns>
    ValueTask<string?> GetStatusAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the subject associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The subject associated with the session.</returns>
    ValueTask<string?> GetSubjectAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the application identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The application identifier associated with the session.</returns>
    ValueTask<string?> GetApplicationIdAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines whether a session has the specified status.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="status">The status.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns><see langword="true"/> if the session has the specified status, <see langword="false"/> otherwise.</returns>
    ValueTask<bool> HasStatusAsync(object session, string status, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the list of sessions.
    /// </summary>
    /// <param name="count">The number of results to return.</param>
    /// <param name="offset">The number of results to skip.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The sessions found.</returns>
    IAsyncEnumerable<object> ListAsync(int? count = null, int? offset = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified query and returns all the corresponding elements.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The elements returned when executing the specified query.</returns>

    IAsyncEnumerable<TResult> ListAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes the specified query and returns all the corresponding elements.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state to pass to the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The elements returned when executing the specified query.</returns>
    IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<object>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken = default);

    /// <summary>
    /// Populates a descriptor from the properties of a given session.
    /// </summary>
    /// <param name="descriptor">The session descriptor to populate.</param>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask PopulateAsync(OpenIdSessionDescriptor descriptor, object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// The same operation as the overload above but in the opposite direction: the descriptor is
    /// the source and the session is the target. Passing the arguments in the wrong order selects
    /// the wrong overload.
    /// </summary>
    ValueTask PopulateAsync(object session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes the sessions that are no longer valid.
    /// </summary>
    /// <param name="threshold">The date and time used to identify sessions that are no longer valid.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions that were removed.</returns>
    ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes the sessions corresponding to the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the session.</param>
    /// <param name="status">The status associated with the session.</param>
    /// <param name="providerName">The provider name associated with the session.</param>
    /// <param name="providerSessionId">The provider session identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions that were revoked.</returns>
    ValueTask<long> RevokeAsync(string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes the sessions corresponding to the specified subject.
    /// </summary>
    /// <param name="subject">The subject associated with the sessions.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>The number of sessions that were revoked.</returns>
    ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the status of a session to "redeemed".
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns><see langword="true"/> if the status was changed, <see langword="false"/> otherwise.</returns>
    ValueTask<bool> TryRedeemAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the status of a session to "rejected".
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns><see langword="true"/> if the status was changed, <see langword="false"/> otherwise.</returns>
    ValueTask<bool> TryRejectAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes the status of a session to "revoked".
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns><see langword="true"/> if the status was changed, <see langword="false"/> otherwise.</returns>
    ValueTask<bool> TryRevokeAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    /// <param name="session">The session to update.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask UpdateAsync(object session, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    /// <param name="session">The session to update.</param>
    /// <param name="descriptor">The session descriptor.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    ValueTask UpdateAsync(object session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default);


    /// <summary>
    /// Validates the session to ensure it's in a consistent state.
    /// </summary>
    /// <param name="session">The session to validate.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the operation.</param>
    /// <returns>
    /// An <see cref="IAsyncEnumerable{T}"/> containing the errors associated with the session.
    /// </returns>
    IAsyncEnumerable<ValidationResult> ValidateAsync(object session, CancellationToken cancellationToken = default);


}
