/*
 * Declares the application use cases that the API layer calls, in terms of the Aplicacion DTO.
 * Every read and write method takes OData query options for that DTO. The list method yields an
 * IQueryable, so it can still be composed after it returns.
 */
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.CasosDeUso;

public interface ICasosDeUsoAplicaciones
{
    Task<IQueryable<Aplicacion>> GetAplicacionesAsync(Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Aplicacion> query,
        CancellationToken cancellationToken = default);
    Task<Aplicacion> GetAplicacionAsync(string id,
        Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Aplicacion> query,
        CancellationToken cancellationToken = default);
    Task<Aplicacion> PostAplicacionAsync(Aplicacion aplicacion,
        Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Aplicacion> query,
        CancellationToken cancellationToken = default);
    Task<Aplicacion> PutAplicacionAsync(string id, Aplicacion aplicacion,
        Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Aplicacion> query,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Delete is the only method without query options and with no result body, so there is nothing
    /// left to shape.
    /// </summary>
    Task DeleteAplicacionAsync(string id,
        CancellationToken cancellationToken = default);
};
