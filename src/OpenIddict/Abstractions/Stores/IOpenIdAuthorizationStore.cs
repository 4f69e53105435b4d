/*
 * Typed store contract adding a session identifier to OpenIddict's authorization store: find
 * authorizations by it, read it, and set it on one authorization, matching the extra manager
 * members.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

public interface IOpenIdAuthorizationStore<TAuthorization> : IOpenIddictAuthorizationStore<TAuthorization>
    where TAuthorization : class
{
    IAsyncEnumerable<TAuthorization> FindBySessionIdAsync (string identifier,
        CancellationToken cancellationToken = default);

    ValueTask<string?> GetSessionIdAsync (TAuthorization token, CancellationToken cancellationToken = default);

    ValueTask SetSessionIdAsync (TAuthorization token, string identifier,
        CancellationToken cancellationToken = default);
}
