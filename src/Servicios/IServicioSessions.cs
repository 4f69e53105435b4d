/*
 * Storage-facing operations on domain Session records. Each read, existence check and removal
 * comes in two forms: by id alone, or by subject plus id, with the subject always first. Sessions
 * are not created or updated here, only queried and removed.
 */
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Servicios;

public interface IServicioSessions
{
    Task<IQueryable<Session>> GetSessionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns an IQueryable limited to the given subject, so callers can go on filtering within
    /// it.
    /// </summary>
    Task<IQueryable<Session>> GetSubjectSessionsAsync(string subject, CancellationToken cancellationToken = default);
    Task<bool> ExistSessionAsync(string id, CancellationToken cancellationToken = default);
    Task<bool> ExistSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default);
    Task<Session> GetSessionAsync(string id, CancellationToken cancellationToken = default);
    Task<Session> GetSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default);
    Task<Session> RemoveSessionAsync(string id, CancellationToken cancellationToken = default);
    Task<Session> RemoveSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default);
};
