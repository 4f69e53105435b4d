/*
 * Returns the session store for an entity type. A store registered for that exact type is used as
 * is. Otherwise, the resolver finds the entity's OpenIdEntityFrameworkCoreSession<,,,> base type
 * and combines its type arguments with the configured DbContext type into a closed store type. It
 * caches that type per entity type and resolves it from the container, which must hold a
 * registration for it.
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

public class OpenIdEntityFrameworkCoreSessionStoreResolver : IOpenIdSessionStoreResolver
{
    private readonly TypeResolutionCache _cache;
    private readonly IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> _options;
    private readonly IServiceProvider _provider;

    public OpenIdEntityFrameworkCoreSessionStoreResolver(
        TypeResolutionCache cache, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options, IServiceProvider provider)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
    }

    public IOpenIdSessionStore<TSession> Get<TSession>() where TSession : class
    {
        var store = _provider.GetService<IOpenIdSessionStore<TSession>>();
        if (store is not null)
        {
            return store;
        }

        // Exceptions from the factory leave the cache unchanged, so the next call repeats the
        // lookup.
        var type = _cache.GetOrAdd(typeof(TSession), key =>
        {
            var type = OpenIdHelpers.FindGenericBaseType(
                key, typeof(OpenIdEntityFrameworkCoreSession<,,,>)) ??
                throw new InvalidOperationException(Resources.ID0256);

            var context = _options.CurrentValue.DbContextType ??
                throw new InvalidOperationException(Resources.ID0253);

            // Base OpenIdEntityFrameworkCoreSession<A,B,C,D> with context Ctx gives
            // OpenIdEntityFrameworkCoreSessionStore<TSession,B,C,D,Ctx,A>.
            return typeof(OpenIdEntityFrameworkCoreSessionStore<,,,,,>).MakeGenericType(
                key,
                type.GenericTypeArguments[1],
                type.GenericTypeArguments[2],
                type.GenericTypeArguments[3],
                context,
                type.GenericTypeArguments[0]);
        });

        // The cast throws InvalidCastException if the registered service doesn't implement
        // IOpenIdSessionStore<TSession>.
        return (IOpenIdSessionStore<TSession>)_provider.GetRequiredService(type);
    }

    /// <summary>
    /// As its own nested type, it is separate as a service from the other resolvers' caches.
    /// </summary>
    public sealed class TypeResolutionCache : ConcurrentDictionary<Type, Type>
    {
    }
}
