/*
 * Re-declares Get to return IOpenIdTokenStore and forwards OpenIddict's token resolver Get to it
 * via a default interface implementation.
 */
using Dalrazo.OpenId.Abstractions.Stores;
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Resolvers;

public interface IOpenIdTokenStoreResolver : IOpenIddictTokenStoreResolver
{
    new IOpenIdTokenStore<TSession> Get<TSession>() where TSession : class;

    IOpenIddictTokenStore<TSession> IOpenIddictTokenStoreResolver.Get<TSession>()
        => Get<TSession>();
}
