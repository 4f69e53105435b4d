/*
 * Extends the OpenIddict Entity Framework Core authorization store with a link from authorizations
 * to sessions, and replaces pruning. FindBySessionIdAsync streams the authorizations whose
 * SessionId matches the converted key. GetSessionIdAsync and SetSessionIdAsync read or change the
 * Session navigation. PruneAsync deletes old authorizations in batches of up to 1,000, either with
 * set-based deletes or by loading and removing entities, depending on the current options. Each
 * method resolves its DbContext from the injected context object on every call, and
 * SetSessionIdAsync only changes tracked entities without calling SaveChanges itself.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static Dalrazo.OpenId.OpenIddict.Extensions.OpenIdHelpers;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.OpenId.OpenIddict.Extensions;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores
{
    /// <summary>
    /// Provides methods allowing to manage the authorizations stored in a database.
    /// </summary>
    public class OpenIdEntityFrameworkCoreAuthorizationStore<TAuthorization, TApplication, TSession, TToken, TKey> : OpenIddictEntityFrameworkCoreAuthorizationStore<TAuthorization, TApplication, TToken, TKey>,
        IOpenIdAuthorizationStore<TAuthorization>
        where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
        where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
        where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
        where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
        where TKey : IEquatable<TKey>
    {

        /// <summary>
        /// Forwards the cache, context and options to the base store and adds no state of its own.
        /// </summary>
        public OpenIdEntityFrameworkCoreAuthorizationStore(
            IMemoryCache cache,
            IOpenIddictEntityFrameworkCoreContext context,
            IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options)
        {
        }

        /// <summary>
        /// Retrieves the authorizations associated with the specified session.
        /// </summary>
        /// <param name="identifier">The session id associated with the authorizations.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor cancellation requests.</param>
        /// <returns>The authorizations corresponding to the specified session identifier.</returns>
        public IAsyncEnumerable<TAuthorization> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default)
        {
            // The check runs before the iterator is created, so a null or empty identifier throws
            // when the method is called rather than on the first enumeration.
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException(Abstractions.Resources.ID0195, nameof(identifier));
            }

            // Returning a local iterator is what lets the argument check above run eagerly while
            // the query itself stays deferred.
            return ExecuteAsync(cancellationToken);

            // EnumeratorCancellation lets a token supplied through WithCancellation by the caller
            // flow into this iterator alongside the one passed to the method.
            async IAsyncEnumerable<TAuthorization> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
            {
                var context = await Context.GetDbContextAsync(cancellationToken);

                // The string identifier is converted to TKey so that it can be compared with the
                // typed SessionId column inside the query.
                var key = ConvertIdentifierFromString(identifier);

                // Application is eagerly loaded and the results are tracked, so callers can change
                // the returned authorizations and save them through the same context.
                var authorizations = context.Set<TAuthorization>()
                    .Include(authorization => authorization.Application)
                    .Where(authorization => authorization.SessionId.Equals(key))
                    .AsTracking()
                    .AsAsyncEnumerable();

                // Rows are yielded one at a time as the database returns them instead of being
                // buffered into a list first.
                await foreach (var authorization in authorizations.WithCancellation(cancellationToken))
                {
                    yield return authorization;
                }
            }
        }

        /// <summary>
        /// Retrieves the session identifier associated with an authorization.
        /// </summary>
        /// <param name="authorization">The authorization.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor cancellation requests.</param>
        /// <returns>The session identifier associated with the authorization.</returns>
        public ValueTask<string?> GetSessionIdAsync(TAuthorization authorization, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(authorization.SessionId?.ToString());

        /// <summary>
        /// A non-empty identifier attaches the matching session; a null or empty identifier clears
        /// the link.
        /// </summary>
        public async ValueTask SetSessionIdAsync(TAuthorization authorization, string? identifier, CancellationToken cancellationToken = default)
        {
            if (authorization is null)
            {
                throw new ArgumentNullException(nameof(authorization));
            }

            // A null context is reported with the same resource message used for a missing
            // session.
            var context = await Context.GetDbContextAsync(cancellationToken) ?? throw new InvalidOperationException(Resources.ID0250);

            if (!string.IsNullOrEmpty(identifier))
            {
                var key = ConvertIdentifierFromString(identifier);

                // The change tracker is searched first, so a session that was added but not yet
                // saved is still found and no database round trip is needed when the session is
                // already loaded.
                var session = context.ChangeTracker.Entries<TSession>()
                    .Where(entry => entry.Entity.Id != null &&
                                    entry.Entity.Id.Equals(key))
                    .Select(entry => entry.Entity).FirstOrDefault();

                if (session is null)
                {
                    // The fallback query is tracking, so the assigned navigation refers to an
                    // entity this context already manages.
                    session = await context.Set<TSession>().AsTracking()
                        .Where(session => session.Id.Equals(key))
                        .FirstOrDefaultAsync(cancellationToken);

                    if (session is null)
                    {
                        // An identifier that matches no session throws instead of quietly leaving
                        // the authorization unlinked.
                        throw new InvalidOperationException(Resources.ID0250);
                    }
                }

                authorization.Session = session;
            }

            // Otherwise, clear the session reference
            else
            {
                // A null navigation may just mean it was never loaded; loading it first lets EF
                // see a change from a real session to null, so the foreign key is cleared on save.
                if (authorization.Session is null)
                {
                    ReferenceEntry<TAuthorization, TSession> entry = context.Entry(authorization).Reference(entry => entry.Session);
                    // A detached authorization has nothing to load, and its navigation is already
                    // null, so there is nothing to clear.
                    if (entry.EntityEntry.State == EntityState.Detached)
                    {
                        return;
                    }
                    await entry.LoadAsync(cancellationToken);
                }
                authorization.Session = default;
            }
        }

        /// <summary>
        /// Removes the ad-hoc authorizations that are no longer valid and can be safely deleted.
        /// </summary>
        /// <param name="threshold">The date used to determine whether an ad-hoc authorization is still valid.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor cancellation requests.</param>
        /// <returns>The number of deleted ad-hoc authorizations.</returns>
        public override async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
        {
            List<Exception>? exceptions = null;

            var context = await Context.GetDbContextAsync(cancellationToken) ?? throw new InvalidOperationException(Resources.ID0250);

            // The threshold is converted to UTC so that it is compared with the stored creation
            // dates as a plain DateTime.
            var date = threshold.UtcDateTime;
            var count = 0L;

            // The cap of 1,000 batches of at most 1,000 rows limits a single call to roughly one
            // million deletions.
            for (var index = 0; index < 1_000; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The bulk path issues a DELETE statement without loading entities, so the change
                // tracker is not updated for the removed rows.
                if (!Options.CurrentValue.DisableBulkOperations)
                {
                    try
                    {
                        // Note: SQL Server doesn't support limiting delete operations (typically done by calling Take(1000))
                        // without specifying an order. For that reason, a dummy OrderBy is added to the LINQ query below
                        // to ensure SQL Server 2008 doesn't throw an exception when using a Take() filter without specifying an Order.

                        var exit = await context.Set<TAuthorization>()
                            .Where(authorization => authorization.CreationDate < date)
                            .Where(authorization => authorization.Status != Statuses.Valid ||
                                                   (authorization.Type == AuthorizationTypes.AdHoc &&
                                                    !authorization.Tokens.Any()))
                            .OrderBy(authorization => authorization.Id)
                            .Take(1_000)
                            .ExecuteDeleteAsync(cancellationToken);

                        // ExecuteDeleteAsync returns the affected row count; zero means no
                        // matching rows remain.
                        if (exit <= 0)
                        {
                            break;
                        }

                        // For example, batches of 1,000, 1,000 and 250 give a count of 2,250, and
                        // the fourth batch, returning 0, ends the loop.
                        count += exit;
                    }

                    catch (Exception exception) when (!IsFatal(exception))
                    {
                        // Exceptions that are not fatal are collected and the loop moves on to the
                        // next iteration rather than stopping at the first error.
                        exceptions ??= new(capacity: 1);
                        exceptions.Add(exception);
                    }
                }

                else
                {
                    // The explicit transaction runs inside the provider's execution strategy,
                    // because EF requires user transactions to be wrapped this way when retrying
                    // strategies are enabled.
                    var executionStrategy = context.Database.CreateExecutionStrategy();
                    var entities = await executionStrategy.ExecuteAsync(async () =>
                    {
                        var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

                        try
                        {
                            // Tokens are included so that the dependents of each removed
                            // authorization are tracked when the removal is saved.
                            var entities = await context.Set<TAuthorization>()
                                .Include(authorization => authorization.Tokens)
                                .AsTracking()
                                .Where(authorization => authorization.CreationDate < date)
                                .Where(authorization => authorization.Status != Statuses.Valid ||
                                                       (authorization.Type == AuthorizationTypes.AdHoc &&
                                                        !authorization.Tokens.Any()))
                                .OrderBy(authorization => authorization.Id)
                                .Take(1_000)
                                .ToListAsync(cancellationToken);

                            // Returning 0 tells the outer loop that nothing is left to prune.
                            if (entities.Count is 0)
                            {
                                return 0;
                            }

                            context.RemoveRange(entities);

                            try
                            {
                                await context.SaveChangesAsync(cancellationToken);

                                // The commit happens only after a successful save; if
                                // SaveChangesAsync throws, the transaction is disposed without
                                // committing.
                                transaction?.Commit();
                            }

                            catch (Exception exception) when (!IsFatal(exception))
                            {
                                // A save failure is recorded here and not rethrown, so the
                                // execution strategy does not see it and does not replay the
                                // batch.
                                exceptions ??= [];
                                exceptions.Add(exception);
                            }

                            return entities.Count;
                        }

                        finally
                        {
                            // The transaction is disposed on every path, including the early
                            // return of 0 and any query failure.
                            transaction?.Dispose();
                        }
                    });

                    if (entities is 0)
                    {
                        break;
                    }

                    count += entities;
                }
            }

            // All collected failures are raised together after the batches finish, so one failing
            // batch does not hide later results.
            if (exceptions is { Count: > 0 })
            {
                throw new AggregateException(OpenIddictResources.GetResourceString("ID0243"), exceptions);
            }

            // The total counts the rows reported by ExecuteDeleteAsync on the bulk path and the
            // number of loaded entities on the other path.
            return count;
        }
    }
}
