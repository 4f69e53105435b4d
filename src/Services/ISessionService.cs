/*
 * Declares reads, existence checks and removal of domain sessions, each either by identifier alone
 * or limited to one subject.
 */
using Dalrazo.OpenId.Models.Domain;

namespace Dalrazo.OpenId.Services;

public interface ISessionService
{
    Task<IQueryable<Session>> GetSessionsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Limits the queryable to the given subject's sessions.
    /// </summary>
    Task<IQueryable<Session>> GetSubjectSessionsAsync(string subject, CancellationToken cancellationToken = default);
    Task<bool> ExistSessionAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Subject variants take both subject and identifier, so a session is found only when both
    /// match.
    /// </summary>
    Task<bool> ExistSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default);
    Task<Session?> GetSessionAsync(string id, CancellationToken cancellationToken = default);
    Task<Session?> GetSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Offers no create or update; the nullable result covers a missing session.
    /// </summary>
    Task<Session?> RemoveSessionAsync(string id, CancellationToken cancellationToken = default);
    Task<Session?> RemoveSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default);


}
