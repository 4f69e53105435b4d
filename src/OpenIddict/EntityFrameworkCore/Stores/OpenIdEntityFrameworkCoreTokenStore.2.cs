using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

using static OpenIddict.Abstractions.OpenIddictConstants;
using static Dalrazo.OpenId.OpenIddict.Extensions.OpenIdHelpers;
using Resources = Dalrazo.OpenId.OpenIddict.Abstractions.Resources;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores
{
    /// <summary>
    /// Provides methods allowing to manage the tokens stored in a database via Entity Framework Core.
    /// </summary>
    /// <typeparam name="TToken">The type of the Token entity.</typeparam>
    /// <typeparam name="TApplication">The type of the Application entity.</typeparam>
    /// <typeparam name="TAuthorization">The type of the Authorization entity.</typeparam>
    public class OpenIdEntityFrameworkCoreTokenStore<
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TToken,
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TApplication,
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TAuthorization,
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] TSession, 
        TKey> : OpenIddictEntityFrameworkCoreTokenStore<TToken, TApplication, TAuthorization, TKey>
        , IOpenIdTokenStore<TToken>
        where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
        where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
        where TSession: OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
        where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenIdEntityFrameworkCoreTokenStore{TToken, TApplication, TAuthorization, TSession, TKey}"/> class.
        /// </summary>
        public OpenIdEntityFrameworkCoreTokenStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options)
        {
        }

        /// <summary>
        /// Retrieves all the tokens corresponding to the specified session identifier.
        /// </summary>
        /// <param name="identifier">The session identifier associated with the tokens.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor requests.</param>
        /// <returns>The tokens associated with the specified session identifier.</returns>
        public IAsyncEnumerable<TToken> FindBySessionIdAsync([NotNull] string identifier, CancellationToken cancellationToken = default)
        {
            // Rejected before any database work; a null or empty id would otherwise reach
            // ConvertIdentifierFromString.
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException(Resources.ID0195, nameof(identifier));
            }

            // Converted outside the iterator so a malformed identifier fails when the method is
            // called, not on the first MoveNext.
            var key = ConvertIdentifierFromString(identifier);

            async IAsyncEnumerable<TToken> Enumerate([EnumeratorCancellation] CancellationToken cancellationToken)
            {
                // The context is obtained inside the iterator, so nothing touches the database
                // until enumeration starts.
                var context = await Context.GetDbContextAsync(cancellationToken);

                // Tracked, with Application and Authorization loaded, so callers can change the
                // returned tokens and save them without another query.
                await foreach (var token in context.Set<TToken>()
                    .Include(token => token.Application)
                    .Include(token => token.Authorization)
                    .AsTracking()
                    .Where(token => token.SessionId!.Equals(key))
                    .AsAsyncEnumerable())
                {
                    yield return token;
                }
            }

            // The caller's token is passed in here, and EnumeratorCancellation also links any
            // token given to WithCancellation.
            return Enumerate(cancellationToken);
        }

        /// <summary>
        /// Retrieves the session id associated with a token.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor requests.</param>
        /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the session id associated with the token.
        /// </returns>
        public ValueTask<string?> GetSessionIdAsync(TToken token, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(token.SessionId?.ToString());

        /// <summary>
        /// Sets the session id associated with a token.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="identifier">The session id associated with the token.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor requests.</param>
        /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
        [return: NotNull]
        public async ValueTask SetSessionIdAsync([NotNull] TToken token,
            string? identifier, CancellationToken cancellationToken = default)
        {
            // Checked despite the NotNull annotation, since the attribute does not stop null at
            // run time.
            if (token is null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            // Needed in both branches: to find the session by key, or to load the current
            // navigation before clearing it.
            var context = await Context.GetDbContextAsync(cancellationToken);

            if (!string.IsNullOrEmpty(identifier))
            {
                // If no session with this key exists, locally or in the database, the expression
                // throws instead of leaving the link unchanged.
                var key = ConvertIdentifierFromString(identifier);

                // Note: SingleOrDefaultAsync() is deliberately not used to avoid breaking enumerations while looping.
                token.Session = context.ChangeTracker.Entries<TSession>()
                    .Where(entry => entry.Entity.Id != null && entry.Entity.Id.Equals(key))
                    .Select(entry => entry.Entity)
                    .FirstOrDefault()
                              ?? await context.Set<TSession>()
                                  .AsTracking()
                                  .Where(session => session.Id!.Equals(key))
                                  .FirstOrDefaultAsync(cancellationToken) ?? throw new InvalidOperationException(Resources.ID0250);
            }

            else
            {
                // An unloaded reference is already null, and setting null again would not be seen
                // as a change, so it is loaded first so that clearing it marks the foreign key for
                // removal.
                if (token.Session == null)
                {
                    var navigation = context.Entry(token).Reference(entry => entry.Session);
                    // LoadAsync cannot run on a detached entity, so in that case the navigation is
                    // simply set to null.
                    if (navigation.EntityEntry.State != EntityState.Detached)
                    {
                        await navigation.LoadAsync(cancellationToken);
                    }
                }

                // Clearing the navigation lets the change tracker null SessionId on save; the
                // token itself is kept.
                token.Session = null!;
            }
        }

        /// <summary>
        /// Removes the tokens that are marked as invalid/inactive from the database.
        /// </summary>
        /// <param name="threshold">The date before which tokens should be removed.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to monitor requests.</param>
        /// <returns>The number of tokens that were removed.</returns>
        public override async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
        {
            // Stays null until a batch fails to save; the null check after the loop decides
            // whether an AggregateException is thrown.
            var exceptions = default(List<Exception>)!;
            var result = 0L;

            // The query compares against CreationDate as a UTC DateTime, so the offset is
            // converted once here; for example 10:00 at +02:00 becomes 08:00 UTC.
            var date = threshold.UtcDateTime;
            var context = await Context.GetDbContextAsync(cancellationToken);

            // To avoid filling the memory with tokens to delete, only 1000 entries are deleted at a time.
            // After each pass, a new set is fetched and the process stops when no token is deleted.
            for (var index = 0; index < 1000; index++)
            {
                // Note: new tokens can be created while this method is executed and operations like listing or revoking
                // authorizations can also lead to new ad-hoc tokens being marked as redeemed. The creation date is
                // explicitly checked to ensure the token returned by the database exceeded the grace period.

                cancellationToken.ThrowIfCancellationRequested();
                // Both the query and the delete run inside the execution strategy, so a transient
                // failure retries the whole batch under a fresh transaction.
                var count = await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
                {
                    // Note: Entity Framework Core 3.0 doesn't support set-based deletes.
                    // For that reason, the tokens are processed in a pagination
                    // loop using small chunks to minimize the memory usage and avoid
                    // populating the Entity Framework Core change tracker infrastructure.
                    //
                    // To help mitigate that, the logic is executed in a new execution strategy
                    // that ensures the retrieval of the tokens is executed in a transaction.
                    //
                    // See https://github.com/aspnet/EntityFrameworkCore/issues/15963 for more information.

                    using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

                    // Prune tokens by expiration date.
                    //
                    // Keep authorizations and ad-hoc tokens that are marked as valid, see
                    // https://github.com/openiddict/openiddict-core/pull/1791 for more information.
                    //
                    // Note: on PostgreSQL, the generated SQL query cannot be executed when
                    // using TreatWarningsAsErrors=true: https://github.com/dotnet/efcore/issues/24413.
                    var tokens = await context.Set<TToken>()
                        .AsTracking()
                        .Where(token => token.CreationDate < date &&
                                       (token.Status != Statuses.Inactive &&
                                        token.Status != Statuses.Valid ||
                                        token.Authorization != null &&
                                        token.Authorization.Status != Statuses.Valid ||
                                        token.ExpirationDate < DateTime.UtcNow))
                        .OrderBy(token => token.Id)
                        .Take(1_000)
                        .ToListAsync(cancellationToken);

                    // Note: AnyAsync() can't be used as EF Core 5.0 doesn't support set-based operations.
                    if (tokens.Count == 0)
                    {
                        // Returning before RemoveRange and SaveChanges leaves the open transaction
                        // with nothing to commit; it is disposed when the lambda ends.
                        return 0;
                    }

                    // Only the tokens loaded in this pass are removed, so the change tracker holds
                    // at most 1000 entries per batch.
                    context.RemoveRange(tokens);

                    try
                    {
                        await context.SaveChangesAsync(cancellationToken);

                        // The null-conditional means the batch is still saved when no transaction
                        // object is returned.
                        transaction?.Commit();
                    }

                    // Ignore PostgreSQL/SqlServer/MySQL/Oracle concurrency exceptions.
                    catch (Exception exception) when (!IsFatal(exception))
                    {
                        (exceptions ??= new List<Exception>()).Add(exception);
                    }

                    // Returned even when saving failed, so a batch that keeps failing is counted
                    // again on each pass and the loop runs until its 1000-pass limit rather than
                    // stopping early.
                    return tokens.Count;
                });

                // If no entity was deleted, don't run a new pass.
                if (count == 0)
                {
                    // An empty batch means nothing older than the threshold still matches, so
                    // further passes would find nothing.
                    break;
                }

                // Added before the next pass, so the total counts every token handed to the
                // delete, including batches whose save failed.
                result += count;
            }

            // Failures are collected rather than rethrown at once so one failing batch does not
            // stop later batches from being pruned; all of them surface together here.
            if (exceptions is not null)
            {
                throw new AggregateException(Resources.ID0249, exceptions);
            }

            return result;
        }
    }
}
