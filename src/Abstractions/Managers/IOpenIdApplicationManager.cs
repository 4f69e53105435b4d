/*
 * Extends the OpenIddict application manager with read access to backchannel logout settings.
 */
using OpenIddict.Abstractions;
using System.Collections.Immutable;

namespace Dalrazo.OpenId.Abstractions.Managers;

public interface IOpenIdApplicationManager : IOpenIddictApplicationManager
{
    /// <summary>
    /// Returns the URIs as strings in an ImmutableArray, while the descriptor holds them as a
    /// HashSet of Uri.
    /// </summary>
    ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(object application, CancellationToken cancellationToken = default);
    ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(object application, CancellationToken cancellationToken = default);
}
