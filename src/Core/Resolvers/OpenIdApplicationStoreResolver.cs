/*
 * Resolves the application store for an entity type directly from the dependency injection
 * container, with no fallback: a store must be registered as IOpenIdApplicationStore<TApplication>
 * for that exact type.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.OpenId.Abstractions.Resolvers;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.Abstractions;
using System;

namespace Dalrazo.OpenId.Core.Resolvers;

public class OpenIdApplicationStoreResolver : IOpenIdApplicationStoreResolver
{
    private readonly IServiceProvider _provider;

    public OpenIdApplicationStoreResolver(IServiceProvider provider)
        => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// GetService yields null for an unregistered service; that null becomes an
    /// InvalidOperationException with Resources.ID0231 rather than a null return.
    /// </summary>
    public IOpenIdApplicationStore<TApplication> Get<TApplication>() where TApplication : class
        => _provider.GetService<IOpenIdApplicationStore<TApplication>>() ??
            throw new InvalidOperationException(Resources.ID0231);
}
