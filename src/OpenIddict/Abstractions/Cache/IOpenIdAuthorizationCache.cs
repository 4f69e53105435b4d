using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Cache;

/// <summary>
/// Extends the OpenIddict authorization cache with a lookup by session identifier, matching the
/// store and manager.
/// </summary>
public interface IOpenIdAuthorizationCache<TAuthorization>
    : IOpenIddictAuthorizationCache<TAuthorization> where TAuthorization : class
{
    /// <summary>
    /// Returns the authorizations corresponding to the specified
    /// session identifier.
    /// </summary>
    /// <param name="identifier">The session identifier.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>The authorizations corresponding to the specified session.</returns>
    IAsyncEnumerable<TAuthorization> FindBySessionIdAsync (string identifier,
        CancellationToken cancellationToken);
}
