using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Cache;

/// <summary>
/// Extends the OpenIddict application cache with a lookup by subject, matching the store and
/// manager that add the same method.
/// </summary>
public interface IOpenIdApplicationCache<TApplication>
    : IOpenIddictApplicationCache<TApplication> where TApplication : class
{
    /// <summary>
    /// Enumerates the applications.
    /// </summary>
    /// <param name="subject">The subject.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>The descriptors matching the specified criteria.</returns>
    IAsyncEnumerable<TApplication> FindBySubjectAsync (string subject,
        CancellationToken cancellationToken);
}
