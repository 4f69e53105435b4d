/*
 * Authorization use cases over DTOs offer reads and deletion only; nothing here creates or edits
 * an authorization. Operations come in two parallel triples, one unprefixed and one with Mis/Mi
 * names, with identical signatures.
 */
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.CasosDeUso;

public interface ICasosDeUsoAutorizaciones<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    Task<IQueryable<Autorizacion<TUsuario>>> GetAutorizacionesAsync(ODataQueryOptions<Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task<Autorizacion<TUsuario>> GetAutorizacionAsync(string id, ODataQueryOptions<Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task DeleteAutorizacionAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The Mis/Mi triple takes no argument beyond the id and query options, so any narrowing of its
    /// results is not passed in through this signature.
    /// </summary>
    Task<IQueryable<Autorizacion<TUsuario>>> GetMisAutorizacionesAsync(ODataQueryOptions<Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task<Autorizacion<TUsuario>> GetMiAutorizacionAsync(string id, ODataQueryOptions<Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default);
    Task DeleteMiAutorizacionAsync(string id, CancellationToken cancellationToken = default);
}
