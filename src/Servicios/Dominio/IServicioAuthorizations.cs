/*
 * Declares the same IQueryable, exist, get, create, update and remove set for authorizations of a
 * user type derived from User<TUser>. Unlike the application service, create and update have no
 * overload that takes a secret.
 */
namespace Dalrazo.OpenId.Servicios.Dominio;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;

public interface IServicioAuthorizations<TUser> where TUser : User<TUser>
{
    IQueryable<Authorization<TUser>> GetAuthorizations();

    Task<bool> ExistAuthorizationAsync(string id, CancellationToken cancellationToken = default);

    Task<Authorization<TUser>> GetAuthorizationAsync(string id, CancellationToken cancellationToken = default);

    Task<Authorization<TUser>> CreateAuthorizationAsync(Authorization<TUser> authorization, CancellationToken cancellationToken = default);

    Task<Authorization<TUser>> UpdateAuthorizationAsync(Authorization<TUser> authorization, CancellationToken cancellationToken = default);

    Task<Authorization<TUser>> RemoveAuthorizationAsync(string id, CancellationToken cancellationToken = default);
}
