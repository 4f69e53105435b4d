/*
 * Adds a lookup of cached authorizations by session identifier, streamed asynchronously, to the
 * OpenIddict authorization cache contract.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Cache;

public interface IOpenIdAuthorizationCache<TAuthorization> : IOpenIddictAuthorizationCache<TAuthorization> where TAuthorization : class
{
    IAsyncEnumerable<TAuthorization> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken);
}
