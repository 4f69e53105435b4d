using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.OData.Atributos;
using Dalrazo.OpenId.CasosDeUso;
using Dalrazo.OpenId.Modelos.Dtos;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Controladores {
    /// <summary>
    /// Controlador de las aplicaciones
    /// </summary>
    /// <typeparam name="TUsuario">Tipo de Usuario</typeparam>
    [ApiController]
    [Authorize]
    public class AplicacionesController<TUsuario> : ControllerBase
        where TUsuario : Usuario<TUsuario> {
        /// <summary>
        /// The use-case service is the only collaborator. Each action passes the route id, body and
        /// OData options to it unchanged and only chooses the status code, so rules about lookup,
        /// filtering and persistence are not enforced here.
        /// </summary>
        private readonly ICasosDeUsoAplicaciones<TUsuario> _casosDeUsoAplicaciones;

        /// <summary>
        /// Constructor de la clase AplicacionesController
        /// </summary>
        /// <param name="casosDeUsoAplicaciones">Servicios para las aplicaciones</param>
        public AplicacionesController(ICasosDeUsoAplicaciones<TUsuario> casosDeUsoAplicaciones) {
            // The null guard makes a missing service registration fail when the controller is
            // built, not later inside an action with a null reference.
            _casosDeUsoAplicaciones = casosDeUsoAplicaciones ?? throw new ArgumentNullException(nameof(casosDeUsoAplicaciones));
        }

        /// <summary>
        /// Listado de aplicaciones
        /// </summary>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Listado de aplicaciones</returns>
        /// <response code="200">Retorna el listado de las aplicaciones</response>
        [HttpGet("oidc/aplicaciones", Name = nameof(GetAplicaciones))]
        [FiltrosOData]
        [Permiso("oidc.aplicaciones.view")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(summary: "Listado de aplicaciones", description: "Obtiene el listado de las aplicaciones cliente autorizadas")]
        public async Task<ActionResult<IQueryable<Aplicacion<TUsuario>>>> GetAplicaciones([ODataQueryParameterBinding] ODataQueryOptions<Aplicacion<TUsuario>> query, CancellationToken cancellationToken) {
            // The query options are passed on without being applied here. Any filtering, ordering
            // or paging allowed by the route attribute takes effect only if the use case applies
            // them.
            var respuesta = await _casosDeUsoAplicaciones.GetAplicacionesAsync(
                query,
                cancellationToken);
            // This action always answers 200 with whatever comes back, so an empty list is still a
            // successful response.
            return Ok(respuesta);
        }

        /// <summary>
        /// Ficha de aplicación
        /// </summary>
        /// <param name="id">Identificador de la aplicación</param>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Ficha de la aplicación</returns>
        /// <response code="200">Retorna la ficha de la aplicación</response>
        /// <seealso cref="Aplicacion<TUsuario>"/>
        [HttpGet("oidc/aplicaciones/{id}", Name = nameof(GetAplicacion))]
        [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
        [Permiso("oidc.aplicaciones.view")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(summary: "Ficha de aplicación", description: "Obtiene la aplicación cliente autorizada")]
        public async Task<ActionResult<Aplicacion<TUsuario>>> GetAplicacion([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Aplicacion<TUsuario>> query, CancellationToken cancellationToken) {
            // The id is a raw route string with no format check or not-found branch in this
            // action. A missing application is not turned into a 404 here.
            var respuesta = await _casosDeUsoAplicaciones.GetAplicacionAsync(
                id,
                query,
                cancellationToken);
            return Ok(respuesta);
        }

        /// <summary>
        /// Alta de aplicación
        /// </summary>
        /// <param name="application">Entidad a tramitar</param>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Ficha de la aplicación</returns>
        /// <response code="201">Retorna la ficha de la aplicación</response>
        /// <response code="400">Si la aplicación es nula</response>
        /// <response code="500">Problema en el backend</response>
        /// <seealso cref="Aplicacion<TUsuario>"/>
        [HttpPost("oidc/aplicaciones", Name = nameof(PostAplicacion))]
        [FiltrosOData(Permitidos = AllowedQueryOptions.Expand)]
        [Permiso("oidc.aplicaciones.create")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status201Created)]
        [SwaggerOperation(summary: "Creación de aplicación", description: "Crea una aplicación cliente autorizada")]
        public async Task<ActionResult<Aplicacion<TUsuario>>> PostAplicacion([FromBody] Aplicacion<TUsuario> application, [ODataQueryParameterBinding] ODataQueryOptions<Aplicacion<TUsuario>> query, CancellationToken cancellationToken) {
            // Model state is checked before the use case runs, so any failure it raises comes
            // before the application is created.
            ExtensionesControladores.ValidaModelState(this);

            // The filter attribute on this route lists only Expand, while the read and edit routes
            // also list Select.
            var respuesta = await _casosDeUsoAplicaciones.PostAplicacionAsync(
                application,
                query,
                cancellationToken);
            return StatusCode(StatusCodes.Status201Created, respuesta);
        }

        /// <summary>
        /// Edición de aplicación
        /// </summary>
        /// <param name="id">Identificador de la aplicación</param>
        /// <param name="application">Entidad a tramitar</param>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Ficha de la aplicación</returns>
        /// <response code="200">Retorna la ficha de la aplicación</response>
        /// <response code="400">Si la aplicación es nula</response>
        /// <response code="500">Problema en el backend</response>
        /// <seealso cref="Aplicacion<TUsuario>"/>
        [HttpPut("oidc/aplicaciones/{id}", Name = nameof(PutAplicacion))]
        [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
        [Permiso("oidc.aplicaciones.edit")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(summary: "Edición de aplicación", description: "Edita la aplicación cliente autorizada")]
        public async Task<ActionResult<Aplicacion<TUsuario>>> PutAplicacion([FromRoute] string id, [FromBody] Aplicacion<TUsuario> application, [ODataQueryParameterBinding] ODataQueryOptions<Aplicacion<TUsuario>> query, CancellationToken cancellationToken) {
            // The check runs before the update, as in creation, so an invalid body is caught
            // before the use case is reached.
            ExtensionesControladores.ValidaModelState(this);

            // The route id and the body are passed separately, and this action does not compare
            // the id with any identifier inside the body.
            var respuesta = await _casosDeUsoAplicaciones.PutAplicacionAsync(id,
                application,
                query,
                cancellationToken);
            return Ok(respuesta);
        }

        /// <summary>
        /// Borrado de aplicación
        /// </summary>
        /// <param name="id">Identificador de la aplicación</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns></returns>
        /// <response code="204"></response>
        /// <response code="400">Si la aplicación es nula</response>
        /// <response code="500">Problema en el backend</response>
        /// <seealso cref="Aplicacion<TUsuario>"/>
        [HttpDelete("oidc/aplicaciones/{id}", Name = nameof(DeleteAplicacion))]
        [Permiso("oidc.aplicaciones.delete")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [SwaggerOperation(summary: "Borrado de aplicación", description: "Elimina la aplicación cliente autorizada")]
        public async Task<ActionResult> DeleteAplicacion([FromRoute] string id, CancellationToken cancellationToken) {
            // Deletion takes no OData options. It needs only the permission on this route and the
            // id.
            await _casosDeUsoAplicaciones.DeleteAplicacionAsync(
                id,
                cancellationToken);
            // 204 is returned only when the use case completes. An exception from it skips this
            // line and is not caught here.
            return NoContent();
        }
    }
}
