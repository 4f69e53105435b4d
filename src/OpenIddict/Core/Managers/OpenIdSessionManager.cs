using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Text;
using Dalrazo.OpenId.OpenIddict.Extensions;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.OpenIddict.Core.Managers;

/// <summary>
/// Provides methods allowing to manage the sessions stored in the store.
/// </summary>
/// <typeparam name="TSession">The type of the Session entity.</typeparam>
public class OpenIdSessionManager<TSession> : IOpenIdSessionManager where TSession : class
{
    /// <summary>
    /// Initializes a new instance of the <see cref="OpenIdSessionManager{TSession}"/> class.
    /// </summary>
    /// <param name="cache">The OpenId Connect Session cache service.</param>
    /// <param name="logger">The OpenId Connect logger.</param> 
    /// <param name="options">The OpenId Connect default session options.</param>
    /// <param name="store">The OpenId Connect session store.</param>
    public OpenIdSessionManager(
        IOpenIdSessionCache<TSession> cache,
        ILogger<OpenIdSessionManager<TSession>> logger,
        IOptionsMonitor<OpenIddictCoreOptions> options,
        IOpenIdSessionStore<TSession> store)
    {
        // The cache, logger and options are required and checked here. The store is assigned
        // without a check.
        Cache = cache ?? throw new ArgumentNullException(nameof(cache));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Store = store;
    }

    /// <summary>
    /// Gets the OpenId Connect Session cache service.
    /// </summary>
    protected IOpenIdSessionCache<TSession> Cache { get; }

    /// <summary>
    /// Gets the logger used by the OpenID Connect server.
    /// </summary>
    protected ILogger Logger { get; }

    /// <summary>
    /// Gets the OpenId Connect default session options.
    /// </summary>
    protected IOptionsMonitor<OpenIddictCoreOptions> Options { get; }

    /// <summary>
    /// Gets the OpenId Connect session store associated with the current manager.
    /// </summary>
    protected IOpenIdSessionStore<TSession> Store { get; }

    /// <summary>
    /// Returns the number of sessions in the database.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<long> CountAsync(CancellationToken cancellationToken = default)
        => Store.CountAsync(cancellationToken);

    /// <summary>
    /// Returns the number of sessions that match the specified query.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<long> CountAsync<TResult>(Func<IQueryable<TSession>, IQueryable<TResult>> query, CancellationToken cancellationToken = default)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));

        // The query is handed to the store as is. Caching and additional filtering never apply to
        // counts.
        return Store.CountAsync(query, cancellationToken);
    }

    /// <summary>
    /// Creates a new session.
    /// </summary>
    /// <param name="session">The session to create.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask CreateAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // By default, set the status to "valid" if the session instance doesn't have one.
        var status = await Store.GetStatusAsync(session, cancellationToken);
        // The default status has to be set before validation runs, because validation rejects an
        // empty status. Swapping these steps would make every session created without a status
        // fail.
        if (string.IsNullOrEmpty(status))
        {
            await Store.SetStatusAsync(session, OpenIddictConstants.Statuses.Valid, cancellationToken);
        }

        // Extract the validation errors from the returned results, if one or multiple validation error were found.
        var results = await GetValidationResultsAsync(session, cancellationToken);
        // ValidationResult.Success is null, so this compares each entry by reference against null.
        // Any non-null result counts as an error.
        if (results.Any(result => result != ValidationResult.Success))
        {
            var builder = new StringBuilder();
            builder.AppendLine(Resources.ID0225);
            builder.AppendLine();

            // Every result is listed in the message, and the full array is also attached to the
            // exception.
            foreach (ValidationResult result in results)
            {
                builder.AppendLine(result.ErrorMessage);
            }

            // The exception is thrown before anything is written, so a session that fails
            // validation is never stored and never cached.
            throw new OpenIddictExceptions.ValidationException(builder.ToString(), results);
        }

        // The session goes into the store first. The cache only gets it after the store write has
        // succeeded without throwing.
        await Store.CreateAsync(session, cancellationToken);

        // The option is read again at this point. It can differ from the value used by earlier
        // calls on the same manager.
        if (Options.CurrentValue.DisableEntityCaching is false)
        {
            await Cache.AddAsync(session, cancellationToken);
        }

        // The async validation stream is read into an array once, so the same results serve both
        // the Any check and the exception payload without validating twice.
        async Task<ImmutableArray<ValidationResult>> GetValidationResultsAsync(TSession session, CancellationToken cancellationToken)
        {
            var builder = ImmutableArray.CreateBuilder<ValidationResult>();

            await foreach (var result in ValidateAsync(session, cancellationToken))
            {
                builder.Add(result);
            }

            return builder.ToImmutable();
        }
    }

    /// <summary>
    /// Creates a new session.
    /// </summary>
    /// <param name="descriptor">The session descriptor.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask<TSession> CreateAsync(OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        if (descriptor is null)
            throw new ArgumentNullException(nameof(descriptor));

        // A store that returns no instance is treated as an error and does not give back null.
        var session = await Store.InstantiateAsync(cancellationToken) ??
            throw new InvalidOperationException(Resources.ID0226);

        // The descriptor values are copied onto the entity first. The CreateAsync call below then
        // defaults the status, validates the entity and stores it.
        await PopulateAsync(session, descriptor, cancellationToken);

        await CreateAsync(session, cancellationToken);

        return session;
    }

    /// <summary>
    /// Removes an existing session.
    /// </summary>
    /// <param name="session">The session to delete.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask DeleteAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // The cache entry is dropped before the store delete runs. If the delete throws, the
        // entity is already gone from the cache but still in the store.
        if (Options.CurrentValue.DisableEntityCaching is false)
        {
            await Cache.RemoveAsync(session, cancellationToken);
        }

        await Store.DeleteAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves all the sessions matching the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the sessions.</param>
    /// <param name="status">The session status.</param>
    /// <param name="providerName">The name of the provider that opened the sessions.</param>
    /// <param name="providerSessionId">The session identifier given by that provider.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>The sessions corresponding to the criteria.</returns>
    public virtual IAsyncEnumerable<TSession> FindAsync(
        string? subject, string? status, string? providerName, string? providerSessionId,
        CancellationToken cancellationToken = default)
    {
        // When caching is on, results come from the cache, which may hold entries that do not
        // match the criteria exactly. The filter below exists to catch those.
        var sessions = Options.CurrentValue.DisableEntityCaching ?
            Store.FindAsync(subject, status, providerName, providerSessionId, cancellationToken) :
            Cache.FindAsync(subject, status, providerName, providerSessionId, cancellationToken);

        // With additional filtering disabled, the raw sequence from the store or cache is returned
        // unchanged.
        return Options.CurrentValue.DisableAdditionalFiltering
            ? sessions
            : Core(cancellationToken);

        // This iterator is lazy. The filtering only runs, and the store is only queried per
        // session, while the caller enumerates.
        async IAsyncEnumerable<TSession> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var session in sessions)
            {
                // If the method is not called with a null or empty subject,
                // apply an explicit in-memory filter to catch sessions whose
                // subject is an empty string or null (which would happen if
                // those values are converted to empty strings by the store).
                if (!string.IsNullOrEmpty(subject) &&
                    !string.Equals(await Store.GetSubjectAsync(session, cancellationToken), subject, StringComparison.Ordinal))
                {
                    continue;
                }

                yield return session;
            }
        }
    }

    /// <summary>
    /// Retrieves an session using its unique identifier.
    /// </summary>
    /// <param name="identifier">The unique identifier associated with the session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask<TSession?> FindByIdAsync(string identifier, CancellationToken cancellationToken = default)
    {
        // Null and empty identifiers are rejected here, before any lookup is made.
        if (string.IsNullOrEmpty(identifier))
            throw new ArgumentException(Resources.ID0195, nameof(identifier));

        var session = Options.CurrentValue.DisableEntityCaching ?
            await Store.FindByIdAsync(identifier, cancellationToken) :
            await Cache.FindByIdAsync(identifier, cancellationToken);
        if (session is null)
        {
            return null;
        }

        // If the session instance corresponding to the specified unique identifier
        // was extracted from the entity cache, ensure that the unique identifier
        // associated with the session matches the unique identifier specified by
        // the caller. If the unique identifiers don't match, return null.
        if (!Options.CurrentValue.DisableAdditionalFiltering && !string.Equals(await Store.GetIdAsync(session, cancellationToken), identifier, StringComparison.Ordinal))
        {
            return null;
        }

        return session;
    }

    /// <summary>
    /// Retrieves all the sessions associated with the specified subject.
    /// </summary>
    /// <param name="subject">The subject associated with the sessions.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>The sessions corresponding to the specified subject.</returns>
    public virtual IAsyncEnumerable<TSession> FindBySubjectAsync(
        string subject, CancellationToken cancellationToken = default)
    {
        // An empty subject is rejected up front, so the in-memory filter below never compares
        // against an empty value.
        if (string.IsNullOrEmpty(subject))
            throw new ArgumentException(Resources.ID0198, nameof(subject));

        var sessions = Options.CurrentValue.DisableEntityCaching ?
            Store.FindBySubjectAsync(subject, cancellationToken) :
            Cache.FindBySubjectAsync(subject, cancellationToken);

        return Options.CurrentValue.DisableAdditionalFiltering
            ? sessions
            : Core(cancellationToken);

        async IAsyncEnumerable<TSession> Core([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var session in sessions)
            {
                // If the session instance corresponding to the specified subject
                // was extracted from the entity cache, ensure that the subject
                // associated with the session matches the subject specified by
                // the caller. If the subjects don't match, ignore the session.
                if (!string.Equals(await Store.GetSubjectAsync(session, cancellationToken), subject, StringComparison.Ordinal))
                {
                    continue;
                }

                yield return session;
            }
        }
    }

    /// <summary>
    /// Executes the specified query and returns the first element.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<TResult> GetAsync<TResult>(Func<IQueryable<TSession>, IQueryable<TResult>> query, CancellationToken cancellationToken = default)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));

        // The caller's query is passed in as state and the lambda is static, so no closure is
        // allocated for each call.
        return GetAsync(static (sessions, query) => query(sessions), query, cancellationToken);
    }

    /// <summary>
    /// Executes the specified query and returns the first element.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<TResult> GetAsync<TState, TResult>(Func<IQueryable<TSession>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken = default)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));

        // What happens when there are no results depends on the store's GetAsync.
        return Store.GetAsync(query, state, cancellationToken);
    }

    /// <summary>
    /// Retrieves the date of creation associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<DateTimeOffset?> GetCreationDateAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetCreationDateAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the expiration date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<DateTimeOffset?> GetExpirationDateAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetExpirationDateAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the unique identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<string?> GetIdAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetIdAsync(session, cancellationToken);
    }


    /// <summary>
    /// Retrieves the redemption date associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<DateTimeOffset?> GetRedemptionDateAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetRedemptionDateAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the status associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<string?> GetStatusAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetStatusAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the subject associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<string?> GetSubjectAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetSubjectAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the client associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<string?> GetApplicationIdAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetApplicationIdAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the provider name associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<string?> GetProviderNameAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetProviderNameAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the provider session identifier associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<string?> GetProviderSessionIdAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetProviderSessionIdAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the date of the last activity associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<DateTimeOffset?> GetLastActivityAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetLastActivityAsync(session, cancellationToken);
    }

    /// <summary>
    /// Retrieves the geolocation associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask<GeoLocation> GetGeoLocationAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return await Store.GetGeoLocationAsync(session, cancellationToken) ?? new();
    }

    /// <summary>
    /// Retrieves the user agent associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual ValueTask<string?> GetUserAgentAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Store.GetUserAgentAsync(session, cancellationToken);
    }

    /// <summary>
    /// Determines whether an session has the specified status.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="status">The status.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>
    /// A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation,
    /// whose result returns <c>true</c> if the session has the specified status, <c>false</c> otherwise.
    /// </returns>
    public virtual async ValueTask<bool> HasStatusAsync(
        TSession session, string status, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // A null or empty status to test against is rejected rather than answered with false.
        if (string.IsNullOrEmpty(status))
            throw new ArgumentException(Resources.ID0199, nameof(status));

        var value = await Store.GetStatusAsync(session, cancellationToken);

        // Statuses are compared without regard to case, unlike the ordinal, case-sensitive checks
        // on subjects and identifiers.
        return string.Equals(value, status, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retrieves a list of sessions using the specified query.
    /// </summary>
    /// <param name="count">The number of results to return.</param>
    /// <param name="offset">The number of results to skip.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>The sessions.</returns>
    public virtual IAsyncEnumerable<TSession> ListAsync(int? count = null, int? offset = null, CancellationToken cancellationToken = default)
        => Store.ListAsync(count, offset, cancellationToken);

    /// <summary>
    /// Executes the specified query and returns the corresponding results.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual IAsyncEnumerable<TResult> ListAsync<TResult>(Func<IQueryable<TSession>, IQueryable<TResult>> query, CancellationToken cancellationToken = default)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));

        // This works the same way as GetAsync: the query travels as state through a static lambda.
        return ListAsync(static (sessions, query) => query(sessions), query, cancellationToken);
    }

    /// <summary>
    /// Executes the specified query and returns the corresponding results.
    /// </summary>
    /// <typeparam name="TState">The state type.</typeparam>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="query">The query to execute.</param>
    /// <param name="state">The optional state.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
        Func<IQueryable<TSession>, TState, IQueryable<TResult>> query,
        TState state, CancellationToken cancellationToken = default)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));

        return Store.ListAsync(query, state, cancellationToken);
    }

    /// <summary>
    /// Copies the properties associated with a session.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="descriptor">The descriptor in which the properties should be copied.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask PopulateAsync(TSession session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        if (descriptor is null)
            throw new ArgumentNullException(nameof(descriptor));

        // Every descriptor field is written as it is, including nulls, so values already on the
        // entity are overwritten. A null status written here is later replaced by valid in
        // CreateAsync, but in UpdateAsync it fails validation.
        await Store.SetCreationDateAsync(session, descriptor.CreationDate, cancellationToken);
        await Store.SetExpirationDateAsync(session, descriptor.ExpirationDate, cancellationToken);
        await Store.SetRedemptionDateAsync(session, descriptor.RedemptionDate, cancellationToken);
        await Store.SetStatusAsync(session, descriptor.Status, cancellationToken);
        await Store.SetSubjectAsync(session, descriptor.Subject, cancellationToken);
        await Store.SetProviderNameAsync(session, descriptor.ProviderName, cancellationToken);
        await Store.SetProviderSessionIdAsync(session, descriptor.ProviderSessionId, cancellationToken);
        await Store.SetApplicationIdAsync(session, descriptor.ApplicationId, cancellationToken);
        await Store.SetGeoLocationAsync(session, descriptor.GeoLocation, cancellationToken);
        await Store.SetUserAgentAsync(session, descriptor.UserAgent, cancellationToken);
        await Store.SetLastActivityAsync(session, descriptor.LastActivity, cancellationToken);
    }

    /// <summary>
    /// Copies the properties associated with a given session.
    /// </summary>
    /// <param name="descriptor">The descriptor to fill.</param>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask PopulateAsync(OpenIdSessionDescriptor descriptor, TSession session, CancellationToken cancellationToken = default)
    {
        if (descriptor is null)
            throw new ArgumentNullException(nameof(descriptor));
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // This reads the stored values back into the descriptor, overwriting whatever the
        // descriptor held before.
        descriptor.CreationDate = await Store.GetCreationDateAsync(session, cancellationToken);
        descriptor.ExpirationDate = await Store.GetExpirationDateAsync(session, cancellationToken);
        descriptor.RedemptionDate = await Store.GetRedemptionDateAsync(session, cancellationToken);
        descriptor.Status = await Store.GetStatusAsync(session, cancellationToken);
        descriptor.Subject = await Store.GetSubjectAsync(session, cancellationToken);
        descriptor.ProviderName = await Store.GetProviderNameAsync(session, cancellationToken);
        descriptor.ProviderSessionId = await Store.GetProviderSessionIdAsync(session, cancellationToken);
        descriptor.ApplicationId = await Store.GetApplicationIdAsync(session, cancellationToken);
        descriptor.GeoLocation = await Store.GetGeoLocationAsync(session, cancellationToken) ?? new();
        descriptor.UserAgent = await Store.GetUserAgentAsync(session, cancellationToken);
        descriptor.LastActivity = await Store.GetLastActivityAsync(session, cancellationToken);
    }

    /// <summary>
    /// Removes the sessions that are considered stale.
    /// </summary>
    /// <param name="threshold">The date/time before which entries are considered stale.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>The number of sessions that were removed.</returns>
    public virtual ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken = default)
        => Store.PruneAsync(threshold, cancellationToken);

    /// <summary>
    /// Revokes the sessions matching the specified parameters.
    /// </summary>
    /// <param name="subject">The subject associated with the sessions.</param>
    /// <param name="status">The session status.</param>
    /// <param name="providerName">The provider name.</param>
    /// <param name="providerSessionId">The provider identifier.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>The number of sessions revoked.</returns>
    public virtual ValueTask<long> RevokeAsync(
        string? subject, string? status,
        string? providerName, string? providerSessionId,
        CancellationToken cancellationToken = default)
        => Store.RevokeAsync(subject, status, providerName, providerSessionId, cancellationToken);

    /// <summary>
    /// Revokes all the sessions associated with a given subject.
    /// </summary>
    /// <param name="subject">The subject associated with the sessions.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>The number of sessions revoked.</returns>
    public virtual ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken = default)
    {
        // An empty subject is refused, so the store's RevokeBySubjectAsync is never asked to match
        // an empty value.
        if (string.IsNullOrEmpty(subject))
            throw new ArgumentException(Resources.ID0195, nameof(subject));

        return Store.RevokeBySubjectAsync(subject, cancellationToken);
    }

    /// <summary>
    /// Tries to mark an session as redeemed.
    /// </summary>
    /// <remarks>
    /// If an unexpected error occurs while trying to update the
    /// session, <see langword="false"/> is returned by this method.
    /// </remarks>
    /// <param name="session">The session to redeem.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>
    /// A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation,
    /// whose result returns <see langword="true"/> if the session was successfully marked as redeemed.
    /// </returns>
    public virtual async ValueTask<bool> TryRedeemAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // Note: updating the redemption date (typically done when the handle is first validated)
        // acts as a basic lock and prevents the session from being redeemed multiple times.
        if (!(await Store.GetRedemptionDateAsync(session, cancellationToken)).HasValue)
        {
            await Store.SetRedemptionDateAsync(session, DateTimeOffset.UtcNow, cancellationToken);
        }

        // The status changes even when the session already carried a redemption date. Whether the
        // redemption wins is only decided when the update below succeeds.
        await Store.SetStatusAsync(session, OpenIddictConstants.Statuses.Redeemed, cancellationToken);

        try
        {
            // UpdateAsync validates the session again, writes it to the store and refreshes the
            // cache entry. Any exception it throws is turned into a false result by the catch
            // blocks below, so callers only get a yes or no answer.
            await UpdateAsync(session, cancellationToken);

            Logger.LogInformation(Resources.ID6168, await Store.GetIdAsync(session, cancellationToken));

            return true;
        }

        // Return false if the session was concurrently redeemed by a third-party.
        catch (OpenIddictExceptions.ConcurrencyException exception)
        {
            // The identifier is read again inside the catch block for the log message. If that
            // read throws, the exception leaves this method.
            Logger.LogDebug(exception, Resources.ID6169, await Store.GetIdAsync(session, cancellationToken));

            return false;
        }

        // Catch other exceptions, log them and return false to inform
        // the caller that an error prevented the session from being updated.
        catch (Exception exception) when (!exception.IsFatal())
        {
            Logger.LogWarning(exception, Resources.ID6170, await Store.GetIdAsync(session, cancellationToken));

            return false;
        }
    }

    /// <summary>
    /// Tries to mark an session as rejected.
    /// </summary>
    /// <remarks>
    /// If an unexpected error occurs while trying to update the
    /// session, <see langword="false"/> is returned by this method.
    /// </remarks>
    /// <param name="session">The session to reject.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>
    /// A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation,
    /// whose result returns <see langword="true"/> if the session was successfully marked as rejected.
    /// </returns>
    public virtual async ValueTask<bool> TryRejectAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // Only the status changes here. The redemption date is left as it is.
        await Store.SetStatusAsync(session, OpenIddictConstants.Statuses.Rejected, cancellationToken);

        try
        {
            await UpdateAsync(session, cancellationToken);

            Logger.LogInformation(Resources.ID6171, await Store.GetIdAsync(session, cancellationToken));

            return true;
        }

        // Return false if the session was rejected by another third-party.
        catch (OpenIddictExceptions.ConcurrencyException exception)
        {
            Logger.LogDebug(exception, Resources.ID6172, await Store.GetIdAsync(session, cancellationToken));

            return false;
        }

        // Catch other exceptions, log them and return false to inform
        // the caller that an error prevented the session from being updated.
        catch (Exception exception) when (!exception.IsFatal())
        {
            Logger.LogWarning(exception, Resources.ID6173, await Store.GetIdAsync(session, cancellationToken));

            return false;
        }
    }

    /// <summary>
    /// Tries to mark an session as revoked.
    /// </summary>
    /// <remarks>
    /// If an unexpected error occurs while trying to update the
    /// session, <see langword="false"/> is returned by this method.
    /// </remarks>
    /// <param name="session">The session to revoke.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>
    /// A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation,
    /// whose result returns <see langword="true"/> if the session was successfully marked as revoked.
    /// </returns>
    public virtual async ValueTask<bool> TryRevokeAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // Only the status changes here. Dates are left untouched, and the update below validates
        // and persists the change.
        await Store.SetStatusAsync(session, OpenIddictConstants.Statuses.Revoked, cancellationToken);

        try
        {
            await UpdateAsync(session, cancellationToken);

            Logger.LogInformation(Resources.ID6174, await Store.GetIdAsync(session, cancellationToken));

            return true;
        }

        // Return false if the session was revoked by another third-party.
        catch (OpenIddictExceptions.ConcurrencyException exception)
        {
            Logger.LogDebug(exception, Resources.ID6175, await Store.GetIdAsync(session, cancellationToken));

            return false;
        }

        // Catch other exceptions, log them and return false to inform
        // the caller that an error prevented the session from being updated.
        catch (Exception exception) when (!exception.IsFatal())
        {
            Logger.LogWarning(exception, Resources.ID6176, await Store.GetIdAsync(session, cancellationToken));

            return false;
        }
    }

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    /// <param name="session">The session to update.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask UpdateAsync(TSession session, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        // Extract the validation errors from the returned results, if one or multiple validation error were found.
        var results = await GetValidationResultsAsync(session, cancellationToken);
        // This is the same check as in CreateAsync. A failing session is never written to the
        // store and the cache is left unchanged.
        if (results.Any(result => result != ValidationResult.Success))
        {
            var builder = new StringBuilder();
            builder.AppendLine(Resources.ID0227);
            builder.AppendLine();

            foreach (ValidationResult result in results)
            {
                builder.AppendLine(result.ErrorMessage);
            }

            throw new OpenIddictExceptions.ValidationException(builder.ToString(), results);
        }

        // The store update runs before the cache is touched. If it throws, the cache still holds
        // the entry as it was before.
        await Store.UpdateAsync(session, cancellationToken);

        if (Options.CurrentValue.DisableEntityCaching is false)
        {
            // The old entry is removed and the updated entity is added again, so later cached
            // lookups see the new values.
            await Cache.RemoveAsync(session, cancellationToken);
            await Cache.AddAsync(session, cancellationToken);
        }

        async Task<ImmutableArray<ValidationResult>> GetValidationResultsAsync(TSession session, CancellationToken cancellationToken)
        {
            var builder = ImmutableArray.CreateBuilder<ValidationResult>();

            await foreach (var result in ValidateAsync(session, cancellationToken))
            {
                builder.Add(result);
            }

            return builder.ToImmutable();
        }
    }

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    /// <param name="session">The session to update.</param>
    /// <param name="descriptor">The descriptor used to create the session instance.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public virtual async ValueTask UpdateAsync(TSession session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        if (descriptor is null)
            throw new ArgumentNullException(nameof(descriptor));

        // The descriptor values are applied to the entity before validation, so a descriptor
        // without a status makes the update fail.
        await PopulateAsync(session, descriptor, cancellationToken);
        await UpdateAsync(session, cancellationToken);
    }

    /// <summary>
    /// Validates the session and returns the results to the caller.
    /// </summary>
    /// <param name="session">The session to validate.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor asynchronous operations.</param>
    /// <returns>The validation results.</returns>
    public virtual IAsyncEnumerable<ValidationResult> ValidateAsync(TSession session, CancellationToken cancellationToken = default)
    {
        // The null check sits outside the iterator so that it runs when ValidateAsync is called.
        // Inside Core it would only run once someone began enumerating.
        if (session is null)
            throw new ArgumentNullException(nameof(session));

        return Core(cancellationToken);

        // The store reads happen lazily, one by one, as the caller enumerates. Results come out in
        // the order they are checked.
        async IAsyncEnumerable<ValidationResult> Core([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var providerName = await Store.GetProviderNameAsync(session, cancellationToken);
            var providerSessionId = await Store.GetProviderSessionIdAsync(session, cancellationToken);

            // This yields an error when exactly one of the provider name and the provider session
            // identifier is set. Both set, or both null or empty, passes. For example, name "x"
            // with an empty identifier fails, and both empty is accepted.
            if ((string.IsNullOrEmpty(providerName) || string.IsNullOrEmpty(providerSessionId)) &&
                (!string.IsNullOrEmpty(providerName) || !string.IsNullOrEmpty(providerSessionId)))
            {
                yield return new ValidationResult(Resources.ID2086);
            }

            // A null or empty status is invalid. CreateAsync fills in the valid status before
            // validating, so this check can only fail for sessions passed to UpdateAsync.
            if (string.IsNullOrEmpty(await Store.GetStatusAsync(session, cancellationToken)))
            {
                yield return new ValidationResult(Resources.ID2038);
            }
        }
    }

    /// <inheritdoc cref="CountAsync(CancellationToken)"/>
    ValueTask<long> IOpenIdSessionManager.CountAsync(CancellationToken cancellationToken)
        => CountAsync(cancellationToken);

    /// <inheritdoc cref="CountAsync{TResult}(Func{IQueryable{TSession}, IQueryable{TResult}}, CancellationToken)"/>
    ValueTask<long> IOpenIdSessionManager.CountAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken)
        => CountAsync(query, cancellationToken);

    /// <inheritdoc cref="CreateAsync(OpenIdSessionDescriptor, CancellationToken)"/>
    async ValueTask<object> IOpenIdSessionManager.CreateAsync(OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken)
        => await CreateAsync(descriptor, cancellationToken);

    /// <inheritdoc cref="CreateAsync(TSession, CancellationToken)"/>
    ValueTask IOpenIdSessionManager.CreateAsync(object session, CancellationToken cancellationToken)
        => CreateAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="DeleteAsync(TSession, CancellationToken)"/>
    ValueTask IOpenIdSessionManager.DeleteAsync(object session, CancellationToken cancellationToken)
        => DeleteAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="FindAsync(string, string, string, string, CancellationToken)"/>
    IAsyncEnumerable<object> IOpenIdSessionManager.FindAsync(
        string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken)
        => FindAsync(subject, status, providerName, providerSessionId, cancellationToken);

    /// <inheritdoc cref="FindByIdAsync(string, CancellationToken)"/>
    async ValueTask<object?> IOpenIdSessionManager.FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => await FindByIdAsync(identifier, cancellationToken);

    /// <inheritdoc cref="FindBySubjectAsync(string, CancellationToken)"/>
    IAsyncEnumerable<object> IOpenIdSessionManager.FindBySubjectAsync(
        string subject, CancellationToken cancellationToken)
        => FindBySubjectAsync(subject, cancellationToken);

    /// <inheritdoc cref="GetAsync{TResult}(Func{IQueryable{TSession}, IQueryable{TResult}}, CancellationToken)"/>
    ValueTask<TResult> IOpenIdSessionManager.GetAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken)
        => GetAsync(query, cancellationToken);

    /// <inheritdoc cref="GetAsync{TState, TResult}(Func{IQueryable{TSession}, TState, IQueryable{TResult}}, TState, CancellationToken)"/>
    ValueTask<TResult> IOpenIdSessionManager.GetAsync<TState, TResult>(Func<IQueryable<object>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
        => GetAsync(query, state, cancellationToken);

    /// <inheritdoc cref="GetCreationDateAsync(TSession, CancellationToken)"/> 
    ValueTask<DateTimeOffset?> IOpenIdSessionManager.GetCreationDateAsync(object session, CancellationToken cancellationToken)
        => GetCreationDateAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetExpirationDateAsync(TSession, CancellationToken)"/> 
    ValueTask<DateTimeOffset?> IOpenIdSessionManager.GetExpirationDateAsync(object session, CancellationToken cancellationToken)
        => GetExpirationDateAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetIdAsync(TSession, CancellationToken)"/>
    ValueTask<string?> IOpenIdSessionManager.GetIdAsync(object session, CancellationToken cancellationToken)
        => GetIdAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetRedemptionDateAsync(TSession, CancellationToken)"/> 
    ValueTask<DateTimeOffset?> IOpenIdSessionManager.GetRedemptionDateAsync(object session, CancellationToken cancellationToken)
        => GetRedemptionDateAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetStatusAsync(TSession, CancellationToken)"/>
    ValueTask<string?> IOpenIdSessionManager.GetStatusAsync(object session, CancellationToken cancellationToken)
        => GetStatusAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetSubjectAsync(TSession, CancellationToken)"/>
    ValueTask<string?> IOpenIdSessionManager.GetSubjectAsync(object session, CancellationToken cancellationToken)
        => GetSubjectAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetApplicationIdAsync(TSession, CancellationToken)"/>
    ValueTask<string?> IOpenIdSessionManager.GetApplicationIdAsync(object session, CancellationToken cancellationToken)
        => GetApplicationIdAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetProviderNameAsync(TSession, CancellationToken)"/>
    ValueTask<string?> IOpenIdSessionManager.GetProviderNameAsync(object session, CancellationToken cancellationToken)
        => GetProviderNameAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetProviderSessionIdAsync(TSession, CancellationToken)"/>
    ValueTask<string?> IOpenIdSessionManager.GetProviderSessionIdAsync(object session, CancellationToken cancellationToken)
        => GetProviderSessionIdAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetLastActivityAsync(TSession, CancellationToken)"/>
    ValueTask<DateTimeOffset?> IOpenIdSessionManager.GetLastActivityAsync(object session, CancellationToken cancellationToken)
        => GetLastActivityAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetGeoLocationAsync(TSession, CancellationToken)"/>
    ValueTask<GeoLocation> IOpenIdSessionManager.GetGeoLocationAsync(object session, CancellationToken cancellationToken)
        => GetGeoLocationAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="GetUserAgentAsync(TSession, CancellationToken)"/>
    ValueTask<string> IOpenIdSessionManager.GetUserAgentAsync(object session, CancellationToken cancellationToken)
        => GetUserAgentAsync((TSession)session, cancellationToken)!;

    /// <inheritdoc cref="HasStatusAsync(TSession, string, CancellationToken)"/>
    ValueTask<bool> IOpenIdSessionManager.HasStatusAsync(object session, string status, CancellationToken cancellationToken)
        => HasStatusAsync((TSession)session, status, cancellationToken);

    /// <inheritdoc cref="ListAsync(int?, int?, CancellationToken)"/>
    IAsyncEnumerable<object> IOpenIdSessionManager.ListAsync(int? count, int? offset, CancellationToken cancellationToken)
        => ListAsync(count, offset, cancellationToken);

    /// <inheritdoc cref="ListAsync{TResult}(Func{IQueryable{TSession}, IQueryable{TResult}}, CancellationToken)"/>
    IAsyncEnumerable<TResult> IOpenIdSessionManager.ListAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken)
        => ListAsync(query, cancellationToken);

    /// <inheritdoc cref="ListAsync{TState, TResult}(Func{IQueryable{TSession}, TState, IQueryable{TResult}}, TState, CancellationToken)"/>
    IAsyncEnumerable<TResult> IOpenIdSessionManager.ListAsync<TState, TResult>(Func<IQueryable<object>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
        => ListAsync(query, state, cancellationToken);

    /// <inheritdoc cref="PopulateAsync(OpenIdSessionDescriptor, TSession, CancellationToken)"/>
    ValueTask IOpenIdSessionManager.PopulateAsync(OpenIdSessionDescriptor descriptor, object session, CancellationToken cancellationToken)
        => PopulateAsync(descriptor, (TSession)session, cancellationToken);

    /// <inheritdoc cref="PopulateAsync(TSession, OpenIdSessionDescriptor, CancellationToken)"/>
    ValueTask IOpenIdSessionManager.PopulateAsync(object session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken)
        => PopulateAsync((TSession)session, descriptor, cancellationToken);

    /// <inheritdoc cref="PruneAsync(DateTimeOffset, CancellationToken)"/>
    ValueTask<long> IOpenIdSessionManager.PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
        => PruneAsync(threshold, cancellationToken);

    /// <inheritdoc cref="RevokeAsync(string, string, string, string, CancellationToken)"/>
    ValueTask<long> IOpenIdSessionManager.RevokeAsync(
        string? subject, string? status, string? providerName, string? providerSessionId, CancellationToken cancellationToken)
        => RevokeAsync(subject, status, providerName, providerSessionId, cancellationToken);

    /// <inheritdoc cref="RevokeBySubjectAsync(string, CancellationToken)"/>
    ValueTask<long> IOpenIdSessionManager.RevokeBySubjectAsync(string subject, CancellationToken cancellationToken)
        => RevokeBySubjectAsync(subject, cancellationToken);

    /// <inheritdoc cref="TryRedeemAsync(TSession, CancellationToken)"/>
    ValueTask<bool> IOpenIdSessionManager.TryRedeemAsync(object session, CancellationToken cancellationToken)
        => TryRedeemAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="TryRejectAsync(TSession, CancellationToken)"/>
    ValueTask<bool> IOpenIdSessionManager.TryRejectAsync(object session, CancellationToken cancellationToken)
        => TryRejectAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="TryRevokeAsync(TSession, CancellationToken)"/>
    ValueTask<bool> IOpenIdSessionManager.TryRevokeAsync(object session, CancellationToken cancellationToken)
        => TryRevokeAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="UpdateAsync(TSession, CancellationToken)"/>
    ValueTask IOpenIdSessionManager.UpdateAsync(object session, CancellationToken cancellationToken)
        => UpdateAsync((TSession)session, cancellationToken);

    /// <inheritdoc cref="UpdateAsync(TSession, OpenIdSessionDescriptor, CancellationToken)"/>
    ValueTask IOpenIdSessionManager.UpdateAsync(object session, OpenIdSessionDescriptor descriptor, CancellationToken cancellationToken)
        => UpdateAsync((TSession)session, descriptor, cancellationToken);

    /// <inheritdoc cref="ValidateAsync(TSession, CancellationToken)"/>
    IAsyncEnumerable<ValidationResult> IOpenIdSessionManager.ValidateAsync(object session, CancellationToken cancellationToken)
        => ValidateAsync((TSession)session, cancellationToken);
}
