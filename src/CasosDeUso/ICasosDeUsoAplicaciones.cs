/*
 * Application use cases over DTOs, covering list, single read, create, replace and delete. Reads
 * and writes accept optional OData query options, and the list read returns a queryable inside a
 * task so those options can still shape the result.
 */
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.CasosDeUso;

public interface ICasosDeUsoAplicaciones<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    Task<IQueryable<Aplicacion<TUsuario>>> GetAplicacionesAsync(ODataQueryOptions<Aplicacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task<Aplicacion<TUsuario>> GetAplicacionAsync(string id, ODataQueryOptions<Aplicacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task<Aplicacion<TUsuario>> PostAplicacionAsync(Aplicacion<TUsuario> aplicacion, ODataQueryOptions<Aplicacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Replace takes the identifier separately from the body.
    /// </summary>
    Task<Aplicacion<TUsuario>> PutAplicacionAsync(string id, Aplicacion<TUsuario> aplicacion, ODataQueryOptions<Aplicacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task DeleteAplicacionAsync(string id, CancellationToken cancellationToken = default);
}
