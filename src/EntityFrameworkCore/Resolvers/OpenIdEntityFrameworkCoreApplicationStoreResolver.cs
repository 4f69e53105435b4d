/*
 * Resolves the application store for an entity type. A store registered for that exact type wins.
 * Otherwise, the closed Entity Framework Core store type is built by reflection from the entity's
 * generic base class and the configured DbContext type. That type is memoized per entity type and
 * then resolved from the container, where it must also be registered.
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

public class OpenIdEntityFrameworkCoreApplicationStoreResolver : IOpenIdApplicationStoreResolver
{
    private readonly TypeResolutionCache _cache;
    private readonly IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> _options;
    private readonly IServiceProvider _provider;

    public OpenIdEntityFrameworkCoreApplicationStoreResolver(
        TypeResolutionCache cache, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options, IServiceProvider provider)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public IOpenIdApplicationStore<TApplication> Get<TApplication>() where TApplication : class
    {
        var store = _provider.GetService<IOpenIdApplicationStore<TApplication>>();
        if (store is not null)
        {
            return store;
        }

        // A factory that throws caches nothing, so a bad configuration fails again on every call.
        // DbContextType is read only when an entry is first computed.
        var type = _cache.GetOrAdd(typeof(TApplication), key =>
        {
            var type = OpenIdHelpers.FindGenericBaseType(
                key, typeof(OpenIdEntityFrameworkCoreApplication<,,,>)) ??
                throw new InvalidOperationException(Resources.ID0234);

            var context = _options.CurrentValue.DbContextType ??
                throw new InvalidOperationException(Resources.ID0235);

            // For an entity deriving from OpenIdEntityFrameworkCoreApplication<A,B,C,D> with
            // context Ctx, this yields
            // OpenIdEntityFrameworkCoreApplicationStore<TApplication,B,C,D,Ctx,A>.
            return typeof(OpenIdEntityFrameworkCoreApplicationStore<,,,,,>).MakeGenericType(
                key,
                type.GenericTypeArguments[1],
                type.GenericTypeArguments[2],
                type.GenericTypeArguments[3],
                context,
                type.GenericTypeArguments[0]);
        });

        // Throws if the computed store type isn't registered.
        return (IOpenIdApplicationStore<TApplication>)_provider.GetRequiredService(type);
    }

    /// <summary>
    /// As its own nested type, it is a separate service type from the other resolvers' caches.
    /// </summary>
    public sealed class TypeResolutionCache : ConcurrentDictionary<Type, Type>
    {
    }
}
