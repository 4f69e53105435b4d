/*
 * Fetches the session store for an entity type from the container alone, so
 * IOpenIdSessionStore<TSession> must be registered for that exact type.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.OpenId.Abstractions.Resolvers;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.Abstractions;
using System;

namespace Dalrazo.OpenId.Core.Resolvers;

public class OpenIdSessionStoreResolver : IOpenIdSessionStoreResolver
{
    private readonly IServiceProvider _provider;

    public OpenIdSessionStoreResolver(IServiceProvider provider)
        => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    /// <summary>
    /// GetService gives null when nothing is registered; the caller then gets
    /// InvalidOperationException with Resources.ID0231.
    /// </summary>
    public IOpenIdSessionStore<TSession> Get<TSession>() where TSession : class
        => _provider.GetService<IOpenIdSessionStore<TSession>>() ??
            throw new InvalidOperationException(Resources.ID0231);
}
