/*
 * Declares create, read, update and remove operations for domain applications keyed by string
 * identifier.
 */
using Dalrazo.OpenId.Models.Domain;

namespace Dalrazo.OpenId.Services;

public interface IApplicationService
{
    /// <summary>
    /// Returns an IQueryable, so filtering applied by the caller is composed before the query runs.
    /// </summary>
    Task<IQueryable<Application>> GetApplicationsAsync(CancellationToken cancellationToken = default);
    Task<bool> ExistApplicationAsync(string id, CancellationToken cancellationToken = default);
    Task<Application?> GetApplicationAsync(string id, CancellationToken cancellationToken = default);
    Task<Application> CreateApplicationAsync(Application application, CancellationToken cancellationToken = default);
    Task<Application> UpdateApplicationAsync(Application application, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result lets callers tell a missing identifier apart from a removed application.
    /// </summary>
    Task<Application?> RemoveApplicationAsync(string id, CancellationToken cancellationToken = default);


}
