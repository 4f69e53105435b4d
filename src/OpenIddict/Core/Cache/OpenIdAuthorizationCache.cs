/*
 * Authorization cache built like the application cache. OpenIddict's inner cache serves the
 * standard lookups, including the filtered search with scopes. An OpenIdQueryCache keeps the
 * results of lookups by session identifier, fetched from the same store. AddAsync leaves the kept
 * session results untouched. RemoveAsync empties them all before the inner cache drops the
 * authorization, and disposal goes to the inner cache.
 */
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

namespace Dalrazo.OpenId.OpenIddict.Core.Cache;

/// <summary>
/// Authorization cache: the OpenIddict cache for its own lookups, plus the lookup by session.
/// </summary>
public class OpenIdAuthorizationCache<TAuthorization> : IOpenIdAuthorizationCache<TAuthorization>, IDisposable
    where TAuthorization : class
{
    private readonly OpenIddictAuthorizationCache<TAuthorization> _cache;
    private readonly IOpenIdAuthorizationStore<TAuthorization> _store;
    private readonly OpenIdQueryCache<TAuthorization> _queries = new();

    public OpenIdAuthorizationCache(IOptionsMonitor<OpenIddictCoreOptions> options, IOpenIdAuthorizationStore<TAuthorization> store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _cache = new OpenIddictAuthorizationCache<TAuthorization>(options, store);
    }

    public ValueTask AddAsync(TAuthorization authorization, CancellationToken cancellationToken)
        => _cache.AddAsync(authorization, cancellationToken);

    /// <summary>
    /// Every filter, null ones included, is passed on as given. These results are not kept in the
    /// session query cache.
    /// </summary>
    public IAsyncEnumerable<TAuthorization> FindAsync(string? subject, string? client, string? status, string? type,
        System.Collections.Immutable.ImmutableArray<string>? scopes, CancellationToken cancellationToken)
        => _cache.FindAsync(subject, client, status, type, scopes, cancellationToken);

    public IAsyncEnumerable<TAuthorization> FindByApplicationIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByApplicationIdAsync(identifier, cancellationToken);

    public ValueTask<TAuthorization?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByIdAsync(identifier, cancellationToken);

    public IAsyncEnumerable<TAuthorization> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
        => _cache.FindBySubjectAsync(subject, cancellationToken);

    public IAsyncEnumerable<TAuthorization> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken)
    {
        // A null or empty identifier throws before any key is built or any store call is made.
        ArgumentException.ThrowIfNullOrEmpty(identifier);

        // Keyed as "session:" plus the identifier, for example "session:42". A second call with
        // the same identifier on this instance replays the kept list without querying the store.
        return _queries.FindAsync("session:" + identifier, () => _store.FindBySessionIdAsync(identifier, cancellationToken), cancellationToken);
    }

    public ValueTask RemoveAsync(TAuthorization authorization, CancellationToken cancellationToken)
    {
        _queries.Clear();
        return _cache.RemoveAsync(authorization, cancellationToken);
    }

    public void Dispose() => _cache.Dispose();
}
