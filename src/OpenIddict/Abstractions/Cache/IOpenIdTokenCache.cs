using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Cache;

/// <summary>
/// Extends the OpenIddict token cache with a lookup by session identifier, matching
/// IOpenIdTokenManager.
/// </summary>
public interface IOpenIdTokenCache<TToken>
    : IOpenIddictTokenCache<TToken> where TToken : class
{
    /// <summary>
    /// Returns the tokens corresponding to the specified
    /// session identifier.
    /// </summary>
    /// <param name="identifier">The session identifier.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>The tokens corresponding to the specified session.</returns>
    IAsyncEnumerable<TToken> FindBySessionIdAsync (string identifier,
        CancellationToken cancellationToken);
}
