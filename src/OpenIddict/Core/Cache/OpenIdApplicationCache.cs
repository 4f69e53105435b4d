/*
 * Application cache that sends OpenIddict's standard lookups to an inner
 * OpenIddictApplicationCache and adds a lookup by subject, whose results an OpenIdQueryCache keeps
 * per key. Both caches read the same store. Adding an application goes only to the inner cache.
 * Removing one first clears every kept subject result and then removes it from the inner cache.
 * Dispose releases only the inner cache.
 */
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

namespace Dalrazo.OpenId.OpenIddict.Core.Cache;

/// <summary>
/// Application cache: the OpenIddict cache for its own lookups, plus the lookup by subject.
/// </summary>
public class OpenIdApplicationCache<TApplication> : IOpenIdApplicationCache<TApplication>, IDisposable
    where TApplication : class
{
    private readonly OpenIddictApplicationCache<TApplication> _cache;
    private readonly IOpenIdApplicationStore<TApplication> _store;
    private readonly OpenIdQueryCache<TApplication> _queries = new();

    public OpenIdApplicationCache(IOptionsMonitor<OpenIddictCoreOptions> options, IOpenIdApplicationStore<TApplication> store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The inner cache is created here rather than injected, so this class owns it and disposes
        // it.
        _cache = new OpenIddictApplicationCache<TApplication>(options, store);
    }

    public ValueTask AddAsync(TApplication application, CancellationToken cancellationToken)
        => _cache.AddAsync(application, cancellationToken);

    public ValueTask<TApplication?> FindByClientIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByClientIdAsync(identifier, cancellationToken);

    public ValueTask<TApplication?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => _cache.FindByIdAsync(identifier, cancellationToken);

    public IAsyncEnumerable<TApplication> FindByPostLogoutRedirectUriAsync(string uri, CancellationToken cancellationToken)
        => _cache.FindByPostLogoutRedirectUriAsync(uri, cancellationToken);

    public IAsyncEnumerable<TApplication> FindByRedirectUriAsync(string uri, CancellationToken cancellationToken)
        => _cache.FindByRedirectUriAsync(uri, cancellationToken);

    public IAsyncEnumerable<TApplication> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(subject);

        // The "subject:" prefix names the entry. The store query runs only on a miss and is read
        // to the end before any application is returned.
        return _queries.FindAsync("subject:" + subject, () => _store.FindBySubjectAsync(subject, cancellationToken), cancellationToken);
    }

    public ValueTask RemoveAsync(TApplication application, CancellationToken cancellationToken)
    {
        // Cleared first so that a later subject lookup asks the store again instead of returning a
        // list that may still hold the removed application.
        _queries.Clear();
        return _cache.RemoveAsync(application, cancellationToken);
    }

    public void Dispose() => _cache.Dispose();
}
