/*
 * Returns the scope store for an entity type, taking a registered IOpenIdScopeStore<TScope> when
 * there is one. Otherwise, the closed Entity Framework Core scope store type is derived from the
 * entity's single-argument base class plus the configured DbContext type. That type is cached per
 * entity type and resolved from the container.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalrazo.OpenId.Abstractions.Resolvers;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using Dalrazo.OpenId.EntityFrameworkCore.Stores;
using Dalrazo.OpenId.Extensions;
using System;
using System.Collections.Concurrent;
using OpenIddict.EntityFrameworkCore;

namespace Dalrazo.OpenId.EntityFrameworkCore.Resolvers;

public class OpenIdEntityFrameworkCoreScopeStoreResolver : IOpenIdScopeStoreResolver
{
    private readonly TypeResolutionCache _cache;
    private readonly IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> _options;
    private readonly IServiceProvider _provider;

    public OpenIdEntityFrameworkCoreScopeStoreResolver(
        TypeResolutionCache cache, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options, IServiceProvider provider)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public IOpenIdScopeStore<TScope> Get<TScope>() where TScope : class
    {
        // Checked before the cache, so an explicit registration overrides the computed store.
        var store = _provider.GetService<IOpenIdScopeStore<TScope>>();
        if (store is not null)
        {
            return store;
        }

        var type = _cache.GetOrAdd(typeof(TScope), key =>
        {
            var type = OpenIdHelpers.FindGenericBaseType(
                key, typeof(OpenIdEntityFrameworkCoreScope<>)) ??
                throw new InvalidOperationException(Resources.ID0255);

            // Read only while computing a new entry; later DbContextType changes don't reach
            // entity types already cached.
            var context = _options.CurrentValue.DbContextType ??
                throw new InvalidOperationException(Resources.ID0253);

            // With base OpenIdEntityFrameworkCoreScope<K> and context Ctx, the store type is
            // OpenIdEntityFrameworkCoreScopeStore<TScope,Ctx,K>.
            return typeof(OpenIdEntityFrameworkCoreScopeStore<,,>).MakeGenericType(
                key,
                context,
                type.GenericTypeArguments[0]);
        });

        // Throws when that closed type isn't registered.
        return (IOpenIdScopeStore<TScope>)_provider.GetRequiredService(type);
    }

    public sealed class TypeResolutionCache : ConcurrentDictionary<Type, Type>
    {
    }
}
