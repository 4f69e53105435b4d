/*
 * Declares the session use cases in terms of the Sesion DTO. Sessions can only be listed, fetched
 * or deleted here, with no create or update. Each operation comes twice: a general form and a "Mi"
 * form with the same parameters.
 */
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.CasosDeUso;

public interface ICasosDeUsoSesiones
{
    Task<IQueryable<Sesion>> GetSesionesAsync(Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Sesion> query,
        CancellationToken cancellationToken = default);
    Task<Sesion> GetSesionAsync(string id,
        Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Sesion> query,
        CancellationToken cancellationToken = default);
    Task DeleteSesionAsync(string id,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The "Mi" methods take no subject argument, so whatever limits them has to come from outside
    /// their parameters.
    /// </summary>
    Task<IQueryable<Sesion>> GetMiSesionsAsync(Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Sesion> query,
        CancellationToken cancellationToken = default);
    Task<Sesion> GetMiSesionAsync(string id,
        Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Sesion> query,
        CancellationToken cancellationToken = default);
    Task DeleteMiSesionAsync(string id,
        CancellationToken cancellationToken = default);
}
