/*
 * Re-declares Get so it returns the richer IOpenIdApplicationStore, and forwards OpenIddict's
 * application resolver Get to it through a default interface implementation.
 */
using Dalrazo.OpenId.Abstractions.Stores;
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Resolvers;

public interface IOpenIdApplicationStoreResolver : IOpenIddictApplicationStoreResolver
{
    new IOpenIdApplicationStore<TApplication> Get<TApplication>() where TApplication : class;

    IOpenIddictApplicationStore<TApplication> IOpenIddictApplicationStoreResolver.Get<TApplication>()
        => Get<TApplication>();
}
