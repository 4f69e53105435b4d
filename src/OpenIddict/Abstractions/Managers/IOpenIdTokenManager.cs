/*
 * Extends OpenIddict's token manager the same way: find tokens by session identifier and read a
 * token's session id, both typed as object.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Managers;

public interface IOpenIdTokenManager : IOpenIddictTokenManager
{
    IAsyncEnumerable<object> FindBySessionIdAsync (string identifier, CancellationToken cancellationToken = default);

    ValueTask<string?> GetSessionIdAsync (object token, CancellationToken cancellationToken = default);
}
