/*
 * Links each token to a session entity and replaces the base store's pruning. FindBySessionIdAsync
 * returns tracked tokens, with their application and authorization loaded, whose session key
 * matches. GetSessionIdAsync and SetSessionIdAsync read and write that link; the setter resolves
 * the session from entities the context already tracks before querying the database. PruneAsync
 * deletes stale tokens in batches of up to 1,000, each in its own transaction, and throws the
 * collected save failures together at the end. All members share the injected context, so the
 * setter's changes are persisted only when that context saves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using Dalrazo.OpenId.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

public class OpenIdEntityFrameworkCoreTokenStore<TToken, TApplication, TAuthorization, TSession, TContext, TKey>
    : OpenIddict.EntityFrameworkCore.OpenIddictEntityFrameworkCoreTokenStore<TToken, TApplication, TAuthorization, TContext, TKey>
    , IOpenIdTokenStore<TToken>
    where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
    where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
    where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
    where TContext : DbContext
    where TKey : IEquatable<TKey>
{
    public OpenIdEntityFrameworkCoreTokenStore(IMemoryCache cache, TContext context, IOptionsMonitor<OpenIddict.EntityFrameworkCore.OpenIddictEntityFrameworkCoreOptions> options)
        : base(cache, context, options)
    {
    }

    private DbSet<TToken> Tokens => Context.Set<TToken>();

    private DbSet<TSession> Sessions => Context.Set<TSession>();

    public IAsyncEnumerable<TToken> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default)
    {
        // An empty identifier is rejected before it is converted to a key.
        if (string.IsNullOrEmpty(identifier))
        {
            throw new ArgumentException(Abstractions.Resources.ID0195, nameof(identifier));
        }

        var key = ConvertIdentifierFromString(identifier);

        // Tracking is kept so callers can change the returned tokens and save them through the
        // same context.
        var query = from token in Tokens.Include(token => token.Application)
                                        .Include(token => token.Authorization)
                                        .AsTracking()
                    where token.SessionId.Equals(key)
                    select token;

        return query.AsAsyncEnumerable();
    }

    public ValueTask<string?> GetSessionIdAsync(TToken token, CancellationToken cancellationToken = default)
    {
        var identifier = token.SessionId;
        // A token with no session gives null instead of an empty string.
        return new(identifier is not null ? identifier.ToString() : null);
    }

    public async ValueTask SetSessionIdAsync(TToken token, string? identifier, CancellationToken cancellationToken = default)
    {
        if (token is null)
        {
            throw new ArgumentNullException(nameof(token));
        }

        if (!string.IsNullOrEmpty(identifier))
        {
            var key = ConvertIdentifierFromString(identifier);

            // The change tracker is searched first, so a session that was added but not yet saved
            // is still found. Only then is the database queried, and if neither holds the key the
            // call throws.
            var session =
                Context.ChangeTracker.Entries<TSession>()
                    .Where(entry => key.Equals(entry.Entity.Id))
                    .Select(entry => entry.Entity)
                    .FirstOrDefault()
                ?? await Sessions.AsTracking()
                    .Where(session => key.Equals(session.Id))
                    .FirstOrDefaultAsync(cancellationToken)
                ?? throw new InvalidOperationException(Abstractions.Resources.ID0250);

            token.Session = session;
        }
        else
        {
            // Before the link is cleared, an unloaded navigation is loaded so that setting it to
            // null is seen as a change. A detached token has nothing to load and is left as it is.
            if (token.Session is null)
            {
                var entry = Context.Entry(token);
                var reference = entry.Reference(entry => entry.Session);

                if (reference.EntityEntry.State is EntityState.Detached)
                {
                    return;
                }

                await reference.LoadAsync(cancellationToken);
            }

            token.Session = default!;
        }
    }

    public override async ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        List<Exception>? exceptions = null;

        long result = 0;
        // The threshold is compared as a UTC date.
        var date = threshold.UtcDateTime;

        // The loop runs for at most 1,000 batches of up to 1,000 tokens each, so one call removes
        // at most 1,000,000 tokens.
        for (var index = 0; index < 1_000; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The execution strategy runs each batch, including its transaction, as one unit that
            // can be retried.
            var strategy = Context.Database.CreateExecutionStrategy();

            var amount = await strategy.ExecuteAsync(async () =>
            {
                using var transaction = await Context.Database.BeginTransactionAsync(cancellationToken);

                // A token is selected only if it was created before the threshold and one of these
                // holds: its status is neither inactive nor valid, its authorization is not valid,
                // or it has expired. For example, a valid token with a valid authorization is
                // removed only once its expiration date has passed. Ordering by Id makes each
                // batch deterministic.
                var tokens = await (from token in Tokens.AsTracking()
                                    where token.CreationDate < date
                                       && (token.Status != OpenIddict.Abstractions.OpenIddictConstants.Statuses.Inactive
                                        && token.Status != OpenIddict.Abstractions.OpenIddictConstants.Statuses.Valid ||
                                            (token.Authorization != null && token.Authorization.Status != OpenIddict.Abstractions.OpenIddictConstants.Statuses.Valid) ||
                                            token.ExpirationDate < DateTime.UtcNow)
                                    orderby token.Id
                                    select token).Take(1_000).ToListAsync(cancellationToken);

                if (tokens.Count is 0)
                {
                    return 0;
                }

                Context.RemoveRange(tokens);

                try
                {
                    // A failed save is recorded instead of thrown, unless IsFatal marks the
                    // exception as fatal.
                    await Context.SaveChangesAsync(cancellationToken);
                    transaction?.Commit();
                }
                catch (Exception exception) when (!exception.IsFatal())
                {
                    (exceptions ??= []).Add(exception);
                }

                // The batch size is returned even when saving failed, so the loop goes on and the
                // count is added to the result.
                return tokens.Count;
            });

            // An empty batch means nothing is left to prune.
            if (amount == 0)
            {
                break;
            }

            result += amount;
        }

        // Recorded failures are thrown together after the loop, and the count is discarded.
        if (exceptions is not null)
        {
            throw new AggregateException(Abstractions.Resources.ID0249, exceptions);
        }

        return result;
    }
}
