/*
 * Storage-facing operations on domain Application records, keyed by a string id. Reads return
 * IQueryable so callers can filter further. Exist lets a caller check for an id before a get or
 * remove.
 */
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Servicios;

public interface IServicioApplications
{
    Task<IQueryable<Application>> GetApplicationsAsync(CancellationToken cancellationToken = default);
    Task<bool> ExistApplicationAsync(string id, CancellationToken cancellationToken = default);
    Task<Application> GetApplicationAsync(string id, CancellationToken cancellationToken = default);
    Task<Application> CreateApplicationAsync(Application application, CancellationToken cancellationToken = default);
    Task<Application> UpdateApplicationAsync(Application application, CancellationToken cancellationToken = default);
    /// <summary>
    /// Remove returns the Application that was removed, not just a completion.
    /// </summary>
    Task<Application> RemoveApplicationAsync(string id, CancellationToken cancellationToken = default);
};
