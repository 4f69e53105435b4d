/*
 * Extends OpenIddict's token store contract so each token carries a session identifier that can be
 * read, set and searched by.
 */
namespace Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

using global::OpenIddict.Abstractions;

public interface IOpenIdTokenStore<TToken> : IOpenIddictTokenStore<TToken> where TToken : class
{
    IAsyncEnumerable<TToken> FindBySessionIdAsync(string? identifier, CancellationToken cancellationToken = default);

    ValueTask<string?> GetSessionIdAsync(TToken token, CancellationToken cancellationToken = default);

    ValueTask SetSessionIdAsync(TToken token, string? identifier, CancellationToken cancellationToken = default);
}
