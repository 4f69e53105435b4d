/*
 * Extends the OpenIddict token manager with session-based lookups.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Managers;


public interface IOpenIdTokenManager : IOpenIddictTokenManager
{
    /// <summary>
    /// Streams every token linked to the given session identifier.
    /// </summary>
    IAsyncEnumerable<object> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default);
    ValueTask<string?> GetSessionIdAsync(object token, CancellationToken cancellationToken = default);
}
