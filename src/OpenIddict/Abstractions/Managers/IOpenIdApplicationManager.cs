using System.Collections.Immutable;
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Managers;

/// <summary>
/// Extends the OpenIddict application manager with a subject lookup and back-channel logout
/// settings, backed by IOpenIdApplicationStore.
/// </summary>
public interface IOpenIdApplicationManager : IOpenIddictApplicationManager
{
    /// <summary>
    /// Enumerates the applications.
    /// </summary>
    /// <param name="subject">Subject to use when filtering the results.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>The descriptors matching the specified criteria.</returns>
    IAsyncEnumerable<object> FindBySubjectAsync (string subject,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when the application has no subject.
    /// </summary>
    ValueTask<string?> GetSubjectAsync (object application, CancellationToken cancellationToken = default);

    /// <summary>
    /// These are the back-channel logout URIs registered for the application.
    /// </summary>
    ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync (object application, CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the back-channel logout "session required" flag for the application.
    /// </summary>
    ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync (object application, CancellationToken cancellationToken = default);
}
