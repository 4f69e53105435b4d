/*
 * Extends the OpenIddict token store with reading, writing and querying by session identifier.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Stores;
public interface IOpenIdTokenStore<TToken> : IOpenIddictTokenStore<TToken> where TToken : class
{
    IAsyncEnumerable<TToken> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable result: a token may have no session.
    /// </summary>
    ValueTask<string?> GetSessionIdAsync(TToken token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Requires a non-nullable identifier.
    /// </summary>
    ValueTask SetSessionIdAsync(TToken token, string identifier, CancellationToken cancellationToken = default);
}
