/*
 * Typed store contract that adds three per-application values to OpenIddict's application store: a
 * subject, backchannel logout URIs and a session-required flag. Each comes as a getter and setter
 * pair, while IOpenIdApplicationManager exposes only the getters plus lookup by subject.
 */
using System.Collections.Immutable;
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

public interface IOpenIdApplicationStore<TApplication>
    : IOpenIddictApplicationStore<TApplication> where TApplication : class
{
    IAsyncEnumerable<TApplication> FindBySubjectAsync (string subject,
        CancellationToken cancellationToken);

    ValueTask<string?> GetSubjectAsync (TApplication application, CancellationToken cancellationToken);

    /// <summary>
    /// The getter may return null, but this setter takes a non-nullable string.
    /// </summary>
    ValueTask SetSubjectAsync (TApplication application, string subject,
        CancellationToken cancellationToken);

    ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync (TApplication application, CancellationToken cancellationToken = default);

    ValueTask SetBackchannelLogoutUrisAsync (TApplication application, ImmutableArray<string> uris, CancellationToken cancellationToken = default);

    ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync (TApplication application, CancellationToken cancellationToken = default);

    ValueTask SetBackchannelLogoutSessionRequiredAsync (TApplication application, bool sessionRequired, CancellationToken cancellationToken = default);
}
