/*
 * Declares the contract for reading and deleting Session DTOs, offering three operations twice
 * each, plain and My-prefixed, with the same signatures; reads take OData query options and every
 * call takes an optional cancellation token.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.OpenId.Models.Dtos;

namespace Dalrazo.OpenId.UseCases;

public interface ISessionUseCases
{
    /// <summary>
    /// The result is an IQueryable, so the caller can still compose further operators before it is
    /// enumerated.
    /// </summary>
    Task<IQueryable<Session>> GetSessionsAsync(ODataQueryOptions<Session> query,
        CancellationToken cancellationToken = default);

    Task<Session> GetSessionAsync(string id, ODataQueryOptions<Session> query,
        CancellationToken cancellationToken = default);

    Task DeleteSessionAsync(string id, CancellationToken cancellationToken = default);

    Task<IQueryable<Session>> GetMySessionsAsync(ODataQueryOptions<Session> query,
        CancellationToken cancellationToken = default);

    Task<Session> GetMySessionAsync(string id, ODataQueryOptions<Session> query,
        CancellationToken cancellationToken = default);

    Task DeleteMySessionAsync(string id, CancellationToken cancellationToken = default);
}
