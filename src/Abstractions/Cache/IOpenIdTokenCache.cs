/*
 * Extends the OpenIddict token cache with a lookup of cached tokens by session identifier.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Cache;
public interface IOpenIdTokenCache<TToken> :IOpenIddictTokenCache<TToken> where TToken : class
{
    IAsyncEnumerable<TToken> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken);
}
