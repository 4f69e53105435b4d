/*
 * Resolves the authorization store straight from the container, with no fallback, so
 * IOpenIdAuthorizationStore<TAuthorization> must be registered for the exact entity type
 * requested.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.OpenId.Abstractions.Resolvers;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.Abstractions;
using System;

namespace Dalrazo.OpenId.Core.Resolvers;

public class OpenIdAuthorizationStoreResolver : IOpenIdAuthorizationStoreResolver
{
    private readonly IServiceProvider _provider;

    public OpenIdAuthorizationStoreResolver(IServiceProvider provider)
        => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// An unregistered store makes GetService return null, which is turned into an
    /// InvalidOperationException carrying Resources.ID0231.
    /// </summary>
    public IOpenIdAuthorizationStore<TAuthorization> Get<TAuthorization>() where TAuthorization : class
        => _provider.GetService<IOpenIdAuthorizationStore<TAuthorization>>() ??
            throw new InvalidOperationException(Resources.ID0231);
}
