/*
 * Declares scope operations on data transfer objects, shaped by OData query options.
 */
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.OpenId.Models.Dtos;

namespace Dalrazo.OpenId.UseCases;

public interface IScopeUseCases
{
    /// <summary>
    /// Applies the OData options to the returned scope queryable.
    /// </summary>
    Task<IQueryable<Scope>> GetScopesAsync(ODataQueryOptions<Scope> query, CancellationToken cancellationToken = default);
    Task<Scope?> GetScopeAsync(string id, ODataQueryOptions<Scope> query, CancellationToken cancellationToken = default);
    Task<Scope> PostScopeAsync(Scope scope, ODataQueryOptions<Scope> query, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the identifier separately from the scope body.
    /// </summary>
    Task<Scope> PutFacturaAsync(string id, Scope scope, ODataQueryOptions<Scope> query, CancellationToken cancellationToken = default);
    Task DeleteScopeAsync(string id, CancellationToken cancellationToken = default);
}
