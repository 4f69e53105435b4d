using Microsoft.AspNetCore.OData.Query;


namespace Dalrazo.OpenId.CasosDeUso
{
    /// <summary>
    /// Interface for the CasosDeUsoAlcances class.
    /// </summary>
    public interface ICasosDeUsoAlcances
    {
        /// <summary>
        /// Gets the alcances asynchronously.
        /// </summary>
        /// <param name="query">The OData query options.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the queryable collection of alcances.</returns>
        Task<IQueryable<Modelos.Dtos.Alcance>> GetAlcancesAsync(
        ODataQueryOptions<Modelos.Dtos.Alcance> query, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the alcance asynchronously.
        /// </summary>
        /// <param name="id">The ID of the alcance.</param>
        /// <param name="query">The OData query options.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the alcance.</returns>
        Task<Modelos.Dtos.Alcance> GetAlcanceAsync(
            string id, ODataQueryOptions<Modelos.Dtos.Alcance> query, CancellationToken cancellationToken = default);

        /// <summary>
        /// Posts the alcance asynchronously.
        /// </summary>
        /// <param name="alcance">The alcance to be added.</param>
        /// <param name="query">The OData query options.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the posted alcance.</returns>
        Task<Modelos.Dtos.Alcance> PostAlcanceAsync(Modelos.Dtos.Alcance alcance,
            ODataQueryOptions<Modelos.Dtos.Alcance> query, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the alcance asynchronously.
        /// </summary>
        /// <param name="id">The ID of the alcance to be updated.</param>
        /// <param name="alcance">The updated alcance.</param>
        /// <param name="query">The OData query options.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the updated alcance.</returns>
        Task<Modelos.Dtos.Alcance> PutAlcanceAsync(
            string id, Modelos.Dtos.Alcance alcance, ODataQueryOptions<Modelos.Dtos.Alcance> query,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes the alcance asynchronously.
        /// </summary>
        /// <param name="id">The ID of the alcance to be deleted.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task DeleteAlcanceAsync(string id, CancellationToken cancellationToken = default);
    }
}
