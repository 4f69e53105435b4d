/*
 * Token cache that wraps OpenIddict's token cache for lookups by identifier, reference identifier,
 * application, authorization, subject and filters. It adds a lookup by session identifier, whose
 * lists an OpenIdQueryCache keeps per key. The inner cache and the session lookup both read the
 * same token store. Removing a token clears every kept session list before the inner removal,
 * while adding one goes only to the inner cache.
 */
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

namespace Dalrazo.OpenId.OpenIddict.Core.Cache;

/// <summary>
/// Token cache: the OpenIddict cache for its own lookups, plus the lookup by session.
/// </summary>
public class OpenIdTokenCache<TToken> : IOpenIdTokenCache<TToken>, IDisposable
    where TToken : class
{
    private readonly OpenIddictTokenCache<TToken> _cache;
    private readonly IOpenIdTokenStore<TToken> _store;
    private readonly OpenIdQueryCache<TToken> _queries = new();

    public OpenIdTokenCache(IOptionsMonitor<OpenIddictCoreOptions> options, IOpenIdTokenStore<TToken> store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Built over the same store that this class queries for sessions; Dispose releases it.
        _cache = new OpenIddictTokenCache<TToken>(options, store);
    }

    public ValueTask AddAsync(TToken token, CancellationToken cancellationToken)
        => _cache.AddAsync(token, cancellationToken);

    /// <summary>
    /// The filtered search goes to the inner cache; only lookups by session are kept here.
    /// </summary>
    public IAsyncEnumerable<TToken> FindAsync(string? subject, string? client, string? status, string? type, CancellationToken cancellationToken)
        => _cache.FindAsync(subject, client, status, type, cancellationToken);

    public IAsyncEnumerable<TToken> FindByApplicationIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByApplicationIdAsync(identifier, cancellationToken);

    public IAsyncEnumerable<TToken> FindByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByAuthorizationIdAsync(identifier, cancellationToken);

    public ValueTask<TToken?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByIdAsync(identifier, cancellationToken);

    public ValueTask<TToken?> FindByReferenceIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByReferenceIdAsync(identifier, cancellationToken);

    public IAsyncEnumerable<TToken> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
        => _cache.FindBySubjectAsync(subject, cancellationToken);

    public IAsyncEnumerable<TToken> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        // A miss runs the store's session query and reads every token into a list before yielding
        // the first one. So a read that is cancelled partway keeps nothing for that key.
        return _queries.FindAsync("session:" + identifier, () => _store.FindBySessionIdAsync(identifier, cancellationToken), cancellationToken);
    }

    public ValueTask RemoveAsync(TToken token, CancellationToken cancellationToken)
    {
        _queries.Clear();
        return _cache.RemoveAsync(token, cancellationToken);
    }

    public void Dispose() => _cache.Dispose();
}
