/*
 * Declares the application service for a user type TUser that must derive from User<TUser>.
 * GetApplications exposes a composable IQueryable, while the other methods work by string id or by
 * a whole Application<TUser> and return the affected application.
 */
namespace Dalrazo.OpenId.Servicios.Dominio;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;

public interface IServicioApplications<TUser> where TUser : User<TUser>
{
    IQueryable<Application<TUser>> GetApplications();

    Task<bool> ExistApplicationAsync(string id, CancellationToken cancellationToken = default);

    Task<Application<TUser>> GetApplicationAsync(string id, CancellationToken cancellationToken = default);

    Task<Application<TUser>> CreateApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload takes a nullable clientSecret alongside the application, and the update
    /// overloads follow the same split.
    /// </summary>
    Task<Application<TUser>> CreateApplicationAsync(Application<TUser> application, string? clientSecret, CancellationToken cancellationToken = default);

    Task<Application<TUser>> UpdateApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default);

    Task<Application<TUser>> UpdateApplicationAsync(Application<TUser> application, string? clientSecret, CancellationToken cancellationToken = default);

    Task<Application<TUser>> RemoveApplicationAsync(string id, CancellationToken cancellationToken = default);
}
