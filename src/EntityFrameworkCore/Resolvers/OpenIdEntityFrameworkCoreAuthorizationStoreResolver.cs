/*
 * Returns the authorization store for an entity type, preferring one registered under
 * IOpenIdAuthorizationStore<TAuthorization>. Failing that, it reflects over the entity's
 * OpenIdEntityFrameworkCoreAuthorization<,,,> base type and the configured DbContext type to close
 * the generic store type. It then caches that type per entity type and asks the container for it.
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

public class OpenIdEntityFrameworkCoreAuthorizationStoreResolver : IOpenIdAuthorizationStoreResolver
{
    /// <summary>
    /// Shared across calls. ConcurrentDictionary.GetOrAdd may run the factory more than once under
    /// contention but keeps one stored result per entity type.
    /// </summary>
    private readonly TypeResolutionCache _cache;
    private readonly IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> _options;
    private readonly IServiceProvider _provider;

    public OpenIdEntityFrameworkCoreAuthorizationStoreResolver(
        TypeResolutionCache cache, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options, IServiceProvider provider)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public IOpenIdAuthorizationStore<TAuthorization> Get<TAuthorization>() where TAuthorization : class
    {
        var store = _provider.GetService<IOpenIdAuthorizationStore<TAuthorization>>();
        if (store is not null)
        {
            return store;
        }

        var type = _cache.GetOrAdd(typeof(TAuthorization), key =>
        {
            // A null result means no matching base type was found, which raises
            // InvalidOperationException before anything is cached.
            var type = OpenIdHelpers.FindGenericBaseType(
                key, typeof(OpenIdEntityFrameworkCoreAuthorization<,,,>)) ??
                throw new InvalidOperationException(Resources.ID0254);

            var context = _options.CurrentValue.DbContextType ??
                throw new InvalidOperationException(Resources.ID0253);

            // Example: base OpenIdEntityFrameworkCoreAuthorization<A,B,C,D> and context Ctx give
            // OpenIdEntityFrameworkCoreAuthorizationStore<TAuthorization,B,C,D,Ctx,A>; the first
            // argument moves to the last position.
            return typeof(OpenIdEntityFrameworkCoreAuthorizationStore<,,,,,>).MakeGenericType(
                key,
                type.GenericTypeArguments[1],
                type.GenericTypeArguments[2],
                type.GenericTypeArguments[3],
                context,
                type.GenericTypeArguments[0]);
        });

        return (IOpenIdAuthorizationStore<TAuthorization>)_provider.GetRequiredService(type);
    }

    public sealed class TypeResolutionCache : ConcurrentDictionary<Type, Type>
    {
    }
}
