/*
 * Looks up the scope store for an entity type in the container only; nothing is built or cached
 * here, so IOpenIdScopeStore<TScope> must be registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.OpenId.Abstractions.Resolvers;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.Abstractions;
using System;

namespace Dalrazo.OpenId.Core.Resolvers;

public class OpenIdScopeStoreResolver : IOpenIdScopeStoreResolver
{
    private readonly IServiceProvider _provider;

    public OpenIdScopeStoreResolver(IServiceProvider provider)
        => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// A null from GetService, meaning no registration, raises InvalidOperationException with
    /// Resources.ID0231 instead of returning null.
    /// </summary>
    public IOpenIdScopeStore<TScope> Get<TScope>() where TScope : class
        => _provider.GetService<IOpenIdScopeStore<TScope>>() ??
            throw new InvalidOperationException(Resources.ID0231);
}
