/*
 * Declares read and remove access to sessions by string id, plus an IQueryable of them. This
 * service has no create or update method.
 */
namespace Dalrazo.OpenId.Servicios.Dominio;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;

public interface IServicioSessions<TUser> where TUser : User<TUser>
{
    IQueryable<Session<TUser>> GetSessions();

    Task<bool> ExistSessionAsync(string id, CancellationToken cancellationToken = default);

    Task<Session<TUser>> GetSessionAsync(string id, CancellationToken cancellationToken = default);

    Task<Session<TUser>> RemoveSessionAsync(string id, CancellationToken cancellationToken = default);
}
