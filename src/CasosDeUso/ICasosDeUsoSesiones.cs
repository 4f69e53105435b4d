/*
 * Session use cases with the same layout as the authorization ones: two triples of list, single
 * read and delete, plain and Mis/Mi, with no create or update. Queries accept optional OData
 * options, and a single session is addressed by a string id.
 */
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.CasosDeUso;

public interface ICasosDeUsoSesiones<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    Task<IQueryable<Sesion<TUsuario>>> GetSesionesAsync(ODataQueryOptions<Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task<Sesion<TUsuario>> GetSesionAsync(string id, ODataQueryOptions<Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletes return a bare Task, so callers get no entity back, only completion or an exception.
    /// </summary>
    Task DeleteSesionAsync(string id, CancellationToken cancellationToken = default);

    Task<IQueryable<Sesion<TUsuario>>> GetMisSesionesAsync(ODataQueryOptions<Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task<Sesion<TUsuario>> GetMiSesionAsync(string id, ODataQueryOptions<Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task DeleteMiSesionAsync(string id, CancellationToken cancellationToken = default);
}
