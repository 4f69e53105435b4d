/*
 * Declares application operations on data transfer objects, shaped by OData query options.
 */
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.OpenId.Models.Dtos;

namespace Dalrazo.OpenId.UseCases;

public interface IApplicationUseCases
{
    /// <summary>
    /// The OData options let callers filter, sort or select over the returned queryable.
    /// </summary>
    Task<IQueryable<Application>> GetApplicationsAsync(ODataQueryOptions<Application> query, CancellationToken cancellationToken = default);
    Task<Application?> GetApplicationAsync(string id, ODataQueryOptions<Application> query, CancellationToken cancellationToken = default);
    Task<Application> PostApplicationAsync(Application application, ODataQueryOptions<Application> query, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the identifier separately from the application body.
    /// </summary>
    Task<Application> PutFacturaAsync(string id, Application application, ODataQueryOptions<Application> query, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no query options and returns no value.
    /// </summary>
    Task DeleteApplicationAsync(string id, CancellationToken cancellationToken = default);
}
