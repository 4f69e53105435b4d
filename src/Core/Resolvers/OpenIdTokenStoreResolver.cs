/*
 * Fetches the token store for an entity type from the container with no fallback, so
 * IOpenIdTokenStore<TToken> must be registered for that exact type.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.OpenId.Abstractions.Resolvers;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.Abstractions;
using System;

namespace Dalrazo.OpenId.Core.Resolvers;

public class OpenIdTokenStoreResolver : IOpenIdTokenStoreResolver
{
    private readonly IServiceProvider _provider;

    public OpenIdTokenStoreResolver(IServiceProvider provider)
        => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// A missing registration makes GetService return null, which becomes an
    /// InvalidOperationException using Resources.ID0231.
    /// </summary>
    public IOpenIdTokenStore<TToken> Get<TToken>() where TToken : class
        => _provider.GetService<IOpenIdTokenStore<TToken>>() ??
            throw new InvalidOperationException(Resources.ID0231);
}
