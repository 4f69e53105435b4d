/*
 * Declares the service for authorization scopes of a user type derived from User<TUser>, with an
 * IQueryable for composed queries plus exist, get, create, update and remove methods. Get and
 * remove take a string id, create and update take the whole scope, and each of these returns the
 * scope.
 */
namespace Dalrazo.OpenId.Servicios.Dominio;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;

public interface IServicioAuthorizationScopes<TUser> where TUser : User<TUser>
{
    IQueryable<AuthorizationScope<TUser>> GetAuthorizationScopes();

    Task<bool> ExistAuthorizationScopeAsync(string id, CancellationToken cancellationToken = default);

    Task<AuthorizationScope<TUser>> GetAuthorizationScopeAsync(string id, CancellationToken cancellationToken = default);

    Task<AuthorizationScope<TUser>> CreateAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default);

    Task<AuthorizationScope<TUser>> UpdateAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default);

    Task<AuthorizationScope<TUser>> RemoveAuthorizationScopeAsync(string id, CancellationToken cancellationToken = default);
}
