using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using Dalrazo.OpenId.Extensions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// Provides methods allowing to manage the authorizations stored in a database using Entity Framework Core.
/// </summary>
/// <typeparam name="TAuthorization">The type of the Authorization entity.</typeparam>
/// <typeparam name="TApplication">The type of the Application entity.</typeparam>
/// <typeparam name="TSession">The type of the Session entity.</typeparam>
/// <typeparam name="TToken">The type of the Token entity.</typeparam>
/// <typeparam name="TContext">The type of the Entity Framework database context.</typeparam>
/// <typeparam name="TKey">The type of the entity primary keys.</typeparam>
public class
    OpenIdEntityFrameworkCoreAuthorizationStore<TAuthorization, TApplication, TSession, TToken, TContext, TKey>(
        IMemoryCache cache,
        TContext context,
        IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options
    ) : OpenIddictEntityFrameworkCoreAuthorizationStore<TAuthorization, TApplication, TToken, TContext, TKey>(cache,
        context, options),
        IOpenIdAuthorizationStore<TAuthorization>, IOpenIddictAuthorizationStore<TAuthorization>
    where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
    where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
    where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
    where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    where TContext : DbContext
    where TKey : IEquatable<TKey>
{
    private DbSet<TAuthorization> Authorizations => Context.Set<TAuthorization>();

    private DbSet<TSession> Sessions => Context.Set<TSession>();

    /// <summary>
    /// Retrieves all the authorizations corresponding to the specified session_id.
    /// </summary>
    /// <param name="identifier">The client session_id.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="IAsyncEnumerable{T}"/> containing the Authorizations corresponding to the extern session_id.</returns>
    public IAsyncEnumerable<TAuthorization> FindBySessionIdAsync(string identifier,
        CancellationToken cancellationToken = default)
    {
        // Null and empty identifiers are rejected before key conversion.
        if (string.IsNullOrEmpty(identifier))
        {
            throw new ArgumentException(Resources.ID0195, nameof(identifier));
        }

        var key = ConvertIdentifierFromString(identifier);

        // Entities are tracked so callers can change and save them. The query runs only when the
        // sequence is enumerated.
        return Authorizations.AsTracking()
            .Where(a => a.SessionId!.Equals(key))
            .AsAsyncEnumerable();
    }

    /// <summary>
    /// Retrieves the extern session_id associated with an authorization.
    /// </summary>
    /// <param name="authorization">The Authorization.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="ValueTask"/> containing the extern session id.</returns>
    public ValueTask<string?> GetSessionIdAsync(TAuthorization authorization,
        CancellationToken cancellationToken = default)
    {
        // Returns null when no session is linked.
        return ValueTask.FromResult(authorization.SessionId?.ToString());
    }

    /// <summary>
    /// Sets the extern session_id associated with a authorization.
    /// </summary>
    /// <param name="authorization">The Authorization.</param>
    /// <param name="identifier">the extern session id.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
    public async ValueTask SetSessionIdAsync(TAuthorization authorization, string? identifier,
        CancellationToken cancellationToken = default)
    {
        if (authorization == null)
        {
            throw new ArgumentNullException(nameof(authorization));
        }

        // A non-empty identifier links a session. Null or empty unlinks it.
        if (!string.IsNullOrEmpty(identifier))
        {
            var key = ConvertIdentifierFromString(identifier);

            // The change tracker is searched first so that a session added to this context but not
            // yet saved is still found. If it is in neither the tracker nor the database, ID0250
            // is thrown.
            var session = Context.ChangeTracker.Entries<TSession>()
                              .Where(entry => entry.Entity.Id != null && entry.Entity.Id.Equals(key))
                              .Select(entry => entry.Entity)
                              .FirstOrDefault()
                          ?? (await Sessions.AsTracking()
                              .FirstOrDefaultAsync(session => session.Id!.Equals(key), cancellationToken) ??
                          throw new InvalidOperationException(Resources.ID0250));

            authorization.Session = session;
        }
        else
        {
            // A null navigation may only mean it was never loaded. In that case, assigning null
            // would not mark the relationship as changed, so the session is loaded first.
            if (authorization.Session is null)
            {
                var entry = Context.Entry(authorization);
                var reference = entry.Reference(e => e.Session);

                // A detached authorization has no tracked state to load into, so it is left as it
                // is.
                if (reference.EntityEntry.State == EntityState.Detached)
                {
                    return;
                }

                await reference.LoadAsync(cancellationToken);
            }

            authorization.Session = null;
        }
    }

    /// <summary>
    /// Removes the authorizations that are marked as invalid and the ad-hoc authorizations that have no token.
    /// </summary>
    /// <param name="threshold">The date/time before which authorizations should be removed.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// <returns>The number of authorizations that were successfully removed from the database.</returns>
    public override async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        // Converts to UTC before comparing, e.g. 10:00 +02:00 becomes 08:00 UTC.
        var date = threshold.UtcDateTime;
        long count = 0;

        var exceptions = new List<Exception>(1);
        // Runs at most 1,000 batches of 1,000 rows, so one call removes at most 1,000,000
        // authorizations.
        for (var offset = 0; offset < 1_000; offset++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The bulk path deletes on the server without loading entities or touching the change
            // tracker.
            if (!Options.CurrentValue.DisableBulkOperations)
            {
                try
                {
                    // Targets authorizations created before the threshold that are either not
                    // valid or ad-hoc with no tokens. Ordering by Id before Take gives each batch
                    // a fixed set of rows.
                    var authorizations = await (from authorization in Authorizations
                            where authorization.CreationDate < date
                            where authorization.Status != Statuses.Valid ||
                                  (authorization.Type == AuthorizationTypes.AdHoc && !authorization.Tokens.Any())
                            orderby authorization.Id
                            select authorization)
                        .Take(1_000)
                        .ExecuteDeleteAsync(cancellationToken);

                    // A batch that deletes nothing means no matching rows remain.
                    if (authorizations is 0)
                    {
                        break;
                    }

                    count += authorizations;
                }

                catch (Exception exception) when (!exception.IsFatal())
                {
                    exceptions.Add(exception);
                }

                // Skips the tracked path for this iteration.
                continue;
            }

            // With a retrying execution strategy, EF Core allows a user-started transaction only
            // inside ExecuteAsync. The whole unit is then replayed on transient errors.
            var strategy = Context.Database.CreateExecutionStrategy();
            var result = await strategy.ExecuteAsync(CollectAuthorization);
            if (result is 0)
            {
                break;
            }

            count += result;

            // This local function is executed by the execution strategy each time a transient error is detected.
            async Task<int> CollectAuthorization()
            {
                var transaction = await Context.Database.BeginTransactionAsync(cancellationToken);

                try
                {
                    // Tokens are loaded so EF Core can apply the relationship's delete behavior to
                    // them when their authorizations are removed.
                    var authorizations = await (from authorization in Authorizations.Include(authorization =>
                                    authorization.Tokens)
                            where authorization.CreationDate < date
                            where authorization.Status != Statuses.Valid ||
                                  (authorization.Type == AuthorizationTypes.AdHoc && !authorization.Tokens.Any())
                            orderby authorization.Id
                            select authorization)
                        .AsTracking()
                        .Take(1_000)
                        .ToListAsync(cancellationToken);

                    // Returning zero ends the outer loop.
                    if (authorizations.Count == 0)
                    {
                        return 0;
                    }

                    Context.RemoveRange(authorizations);

                    try
                    {
                        await Context.SaveChangesAsync(cancellationToken);
                        transaction!.Commit();
                    }
                    catch (Exception exception) when (!exception.IsFatal())
                    {
                        exceptions.Add(exception);
                    }

                    return authorizations.Count;
                }
                finally
                {
                    transaction?.Dispose();
                }
            }
        }

        // All collected errors are raised together after the loop, and the partial count is not
        // returned.
        if (exceptions.Count > 0)
        {
            throw new AggregateException(OpenIddictResources.GetResourceString("ID0243"), exceptions);
        }

        return count;
    }
}
