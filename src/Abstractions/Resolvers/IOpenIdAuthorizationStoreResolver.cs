/*
 * Narrows OpenIddict's authorization store resolver to IOpenIdAuthorizationStore. The explicit
 * default implementation routes base-interface calls to the new Get, so both return the same
 * store.
 */
using Dalrazo.OpenId.Abstractions.Stores;
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Resolvers;

public interface IOpenIdAuthorizationStoreResolver : IOpenIddictAuthorizationStoreResolver
{
    new IOpenIdAuthorizationStore<TAuthorization> Get<TAuthorization>() where TAuthorization : class;

    IOpenIddictAuthorizationStore<TAuthorization> IOpenIddictAuthorizationStoreResolver.Get<TAuthorization>()
        => Get<TAuthorization>();
}
