/*
 * Extends the OpenIddict application store with get and set pairs for backchannel logout URIs and
 * the session-required flag.
 */
using OpenIddict.Abstractions;
using System.Collections.Immutable;

namespace Dalrazo.OpenId.Abstractions.Stores;

public interface IOpenIdApplicationStore<TApplication> : IOpenIddictApplicationStore<TApplication> where TApplication : class
{
    /// <summary>
    /// Stores URIs as strings, so a caller converting from the descriptor's Uri set must turn each
    /// Uri into a string and parse it back when reading.
    /// </summary>
    ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(TApplication application, CancellationToken cancellationToken = default);
    ValueTask SetBackchannelLogoutUrisAsync(TApplication application, ImmutableArray<string> uris, CancellationToken cancellationToken = default);
    ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(TApplication application, CancellationToken cancellationToken = default);
    /// <summary>
    /// The manager interface exposes only the getters, so these setters are the store-level path
    /// for writing the values.
    /// </summary>
    ValueTask SetBackchannelLogoutSessionRequiredAsync(TApplication application, bool sessionRequired, CancellationToken cancellationToken = default);
}
