/*
 * Storage-facing operations on domain Scope records, keyed by a string id. It has the same read,
 * exist, create, update and remove shape as the application service.
 */
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Servicios;

public interface IServicioScopes
{
    Task<IQueryable<Scope>> GetScopesAsync(CancellationToken cancellationToken = default);
    Task<bool> ExistScopeAsync(string id, CancellationToken cancellationToken = default);
    Task<Scope> GetScopeAsync(string id, CancellationToken cancellationToken = default);
    Task<Scope> CreateScopeAsync(Scope scope, CancellationToken cancellationToken = default);
    Task<Scope> UpdateScopeAsync(Scope scope, CancellationToken cancellationToken = default);
    /// <summary>
    /// Remove gives back the Scope that was removed.
    /// </summary>
    Task<Scope> RemoveScopeAsync(string id, CancellationToken cancellationToken = default);
};
