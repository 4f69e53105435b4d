using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using Dalrazo.OpenId.Extensions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// Provides methods allowing to manage the authorizations stored in a database.
/// </summary>
/// <typeparam name="TAuthorization">The type of the Authorization entity.</typeparam>
/// <typeparam name="TApplication">The type of the Application entity.</typeparam>
/// <typeparam name="TSession">The type of the Session entity.</typeparam>
/// <typeparam name="TToken">The type of the Token entity.</typeparam>
/// <typeparam name="TKey">The type of the entity primary keys.</typeparam>
public class OpenIdEntityFrameworkCoreAuthorizationStore<TAuthorization, TApplication, TSession, TToken, TKey>
    : OpenIddictEntityFrameworkCoreAuthorizationStore<TAuthorization, TApplication, TToken, TKey>,
    IOpenIdAuthorizationStore<TAuthorization>
    where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
    where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
    where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
    where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    where TKey : IEquatable<TKey>
{
    public OpenIdEntityFrameworkCoreAuthorizationStore(
        IMemoryCache cache,
        IOpenIddictEntityFrameworkCoreContext context,
        IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
        : base(cache, context, options)
    {
    }

    /// <summary>
    /// Retrieves all the authorizations corresponding to the specified subject associated with a session.
    /// </summary>
    /// <param name="identifier">The session identifier.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The authorizations corresponding to the specified subject associated with the session.</returns>
    public IAsyncEnumerable<TAuthorization> FindBySessionIdAsync(
        string identifier,
        CancellationToken cancellationToken = default)
    {
        // The check runs before the iterator is created, so an empty or null identifier throws at
        // call time rather than on the first enumeration.
        if (string.IsNullOrEmpty(identifier))
            throw new ArgumentException(Resources.ID0195, nameof(identifier));

        return ExecuteAsync(cancellationToken);

        async IAsyncEnumerable<TAuthorization> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var context = await Context.GetDbContextAsync(cancellationToken);

            // The session id is matched in its key type, so the string form is converted once
            // before the query is built.
            var keyValue = ConvertIdentifierFromString(identifier);

            // Each authorization is returned with its application loaded and is tracked, so
            // changes made by the caller can be saved later.
            var query = from authorization in context.Set<TAuthorization>()
                            .Include(authorization => authorization.Application)
                            .AsTracking()
                        where authorization.SessionId.Equals(keyValue)
                        select authorization;

            await foreach (var result in query.AsAsyncEnumerable())
                yield return result;
        }
    }

    /// <summary>
    /// Gets the session identifier associated with an authorization.
    /// </summary>
    /// <param name="authorization">The authorization.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The session identifier associated with the authorization.</returns>
    public ValueTask<string?> GetSessionIdAsync(TAuthorization authorization, CancellationToken cancellationToken = default)
        => new(authorization.SessionId?.ToString());

    /// <summary>
    /// Sets the session identifier associated with an authorization.
    /// </summary>
    /// <param name="authorization">The authorization.</param>
    /// <param name="identifier">The unique identifier associated with the session authorization.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public async ValueTask SetSessionIdAsync(
        TAuthorization authorization,
        string? identifier,
        CancellationToken cancellationToken = default)
    {
        if (authorization is null)
            throw new ArgumentNullException(nameof(authorization));

        var context = await Context.GetDbContextAsync(cancellationToken)
            ?? throw new InvalidOperationException(Resources.ID0250);

        // A non-empty identifier links the session; a null or empty one clears the link.
        if (!string.IsNullOrEmpty(identifier))
        {
            var keyValue = ConvertIdentifierFromString(identifier);

            // A session that the context already tracks is reused before the database is queried.
            // If no session has that key, InvalidOperationException is thrown and the
            // authorization keeps its current link.
            authorization.Session = context.ChangeTracker.Entries<TSession>()
                .Where(entry => entry.Entity.Id is not null && entry.Entity.Id.Equals(keyValue))
                .Select(entry => entry.Entity)
                .FirstOrDefault()
                ?? await context.Set<TSession>()
                    .AsTracking()
                    .FirstOrDefaultAsync(session =>
                        session.Id!.Equals(keyValue), cancellationToken)
                ?? throw new InvalidOperationException(Resources.ID0250);
        }

        else
        {
            // When the navigation is not loaded, setting it to null would not register as a
            // change, so the reference is loaded first so that clearing it is recorded.
            if (authorization.Session is null)
            {
                var entry = context.Entry(authorization);
                var reference = entry.Reference(authorization => authorization.Session);

                // A detached authorization has no session to load or clear.
                if (reference.EntityEntry.State == EntityState.Detached)
                {
                    return;
                }

                await reference.LoadAsync(cancellationToken);
            }

            authorization.Session = default;
        }
    }

    /// <summary>
    /// Removes the ad-hoc authorizations that are marked as invalid or have no valid token attached.
    /// </summary>
    /// <param name="threshold">The date used as a threshold to determine whether an authorization should be pruned.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    public override async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        var exceptions = null as List<Exception>;
        var result = 0L;
        // The threshold is compared in UTC against CreationDate.
        var date = threshold.UtcDateTime;

        var context = await Context.GetDbContextAsync(cancellationToken)
            ?? throw new InvalidOperationException(Resources.ID0250);

        // Each pass removes at most 1,000 rows and the loop stops after 1,000 passes, so one call
        // deletes at most 1,000,000 authorizations; anything left over is removed on a later call.
        for (var index = 0; index < 1_000; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The bulk path deletes rows on the server without loading them. The other path loads
            // each batch with its tokens and removes it through the change tracker inside a
            // transaction.
            if (!Options.CurrentValue.DisableBulkOperations)
            {
                try
                {
                    // Ordering by Id before Take keeps each batch deterministic. Rows match when
                    // they are older than the threshold and either not valid or ad-hoc with no
                    // tokens left, so valid permanent authorizations are never removed here.
                    var count = await context.Set<TAuthorization>()
                        // Note: the provided date is deliberately converted to a nullable DateTime
                        // to ensure a nullable comparison is done instead of a direct comparison,
                        // which would prevent Entity Framework Core from using the expression index.
                        // See https://docs.microsoft.com/en-us/ef/core/what-is-new/ef-core-6.0/whatsnew#queries-on-indexed-properties-involving-null-semantics
                        .Where(authorization => authorization.CreationDate < (DateTime?) date)
                        .Where(authorization => authorization.Status != Statuses.Valid ||
                                                (authorization.Type == AuthorizationTypes.AdHoc && !authorization.Tokens.Any()))
                        .OrderBy(authorization => authorization.Id)
                        .Take(1_000)
                        .ExecuteDeleteAsync(cancellationToken);

                    // Zero rows deleted means nothing else qualifies, so the loop ends early
                    // instead of running out all 1,000 passes.
                    if (count is 0)
                    {
                        break;
                    }

                    // A failed batch is recorded and the loop moves on to the next pass, so a
                    // failure repeated on every pass can pile up as many as 1,000 exceptions.
                    result += count;
                }

                catch (Exception exception) when (!exception.IsFatal())
                {
                    (exceptions ??= new(capacity: 1)).Add(exception);
                }
            }

            else
            {
                // The transaction is opened inside the execution strategy, so a retrying strategy
                // reruns the whole batch, query and delete together, rather than only part of it.
                var count = await context.Database
                    .CreateExecutionStrategy()
                    .ExecuteAsync(async () =>
                    {
                        using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

                        var authorizations = await context.Set<TAuthorization>()
                            .Include(authorization => authorization.Tokens)
                            .AsTracking()
                            // Note: the provided date is deliberately converted to a nullable DateTime
                            // to ensure a nullable comparison is done instead of a direct comparison,
                            // which would prevent Entity Framework Core from using the expression index.
                            // See https://docs.microsoft.com/en-us/ef/core/what-is-new/ef-core-6.0/whatsnew#queries-on-indexed-properties-involving-null-semantics
                            .Where(authorization => authorization.CreationDate < (DateTime?) date)
                            .Where(authorization => authorization.Status != Statuses.Valid ||
                                                    (authorization.Type == AuthorizationTypes.AdHoc && !authorization.Tokens.Any()))
                            .OrderBy(authorization => authorization.Id)
                            .Take(1_000)
                            .ToListAsync(cancellationToken);

                        // Returning 0 here makes the outer loop stop, as in the bulk path.
                        if (authorizations.Count is 0)
                        {
                            return 0;
                        }

                        context.RemoveRange(authorizations);

                        try
                        {
                            // If the save fails, the exception is recorded and the batch size is
                            // still returned as the count. The loop then keeps going rather than
                            // stopping.
                            _ = await context.SaveChangesAsync(cancellationToken);
                            transaction.Commit();
                        }

                        catch (Exception exception) when (!exception.IsFatal())
                        {
                            (exceptions ??= []).Add(exception);
                        }

                        // This count is the number of rows loaded for the batch, and it is added
                        // to the result even when the save did not succeed.
                        return authorizations.Count;
                    });

                if (count is 0)
                {
                    break;
                }

                result += count;
            }
        }

        // The count from the passes that succeeded is lost once any batch has failed; the caller
        // receives all collected exceptions together instead.
        if (exceptions is not null)
        {
            throw new AggregateException(OpenIddictResources.GetResourceString("ID0243"), exceptions);
        }

        return result;
    }
}
