/*
 * Extends OpenIddict's authorization manager with lookup by session identifier and reading an
 * authorization's session id, using untyped objects like the base.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Managers;

public interface IOpenIdAuthorizationManager : IOpenIddictAuthorizationManager
{
    IAsyncEnumerable<object> FindBySessionIdAsync (string identifier, CancellationToken cancellationToken = default);

    ValueTask<string?> GetSessionIdAsync (object token, CancellationToken cancellationToken = default);
}
