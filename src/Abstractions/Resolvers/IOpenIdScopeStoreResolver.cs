/*
 * Re-declares Get to return IOpenIdScopeStore and forwards OpenIddict's scope resolver Get to it,
 * so implementers write one method.
 */
using Dalrazo.OpenId.Abstractions.Stores;
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Resolvers;

public interface IOpenIdScopeStoreResolver : IOpenIddictScopeStoreResolver
{
    new IOpenIdScopeStore<TScope> Get<TScope>() where TScope : class;

    IOpenIddictScopeStore<TScope> IOpenIddictScopeStoreResolver.Get<TScope>()
        => Get<TScope>();
}
