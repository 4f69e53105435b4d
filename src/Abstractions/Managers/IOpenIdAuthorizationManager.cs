/*
 * Extends the OpenIddict authorization manager with session lookups.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Managers;

public interface IOpenIdAuthorizationManager : IOpenIddictAuthorizationManager
{
    /// <summary>
    /// Streams every authorization linked to the given session identifier.
    /// </summary>
    IAsyncEnumerable<object> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default);
    ValueTask<string?> GetSessionIdAsync(object token, CancellationToken cancellationToken = default);
}
