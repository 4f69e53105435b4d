/*
 * Extends the OpenIddict authorization store with session identifier lookup, reading and writing.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Stores;
public interface IOpenIdAuthorizationStore<TAuthorization> : IOpenIddictAuthorizationStore<TAuthorization> where TAuthorization : class
{
    IAsyncEnumerable<TAuthorization> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default);
    /// <summary>
    /// May return null when no session is linked.
    /// </summary>
    ValueTask<string?> GetSessionIdAsync(TAuthorization token, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a non-nullable identifier, while the getter's result is nullable.
    /// </summary>
    ValueTask SetSessionIdAsync(TAuthorization token, string identifier, CancellationToken cancellationToken = default);
}
