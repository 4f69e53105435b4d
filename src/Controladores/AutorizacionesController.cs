using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Atributos;
using Dalrazo.OpenId.CasosDeUso;
using Dalrazo.OpenId.Modelos.Dtos;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Controladores {
    /// <summary>
    /// Controlador de las autorizaciones
    /// </summary>
    /// <typeparam name="TUsuario">Tipo de Usuario</typeparam>
    [ApiController]
    [Authorize]
    public class AutorizacionesController<TUsuario> : ControllerBase
        where TUsuario : Usuario<TUsuario> {
        /// <summary>
        /// This controller has no create or edit actions. The admin routes under
        /// oidc/autorizaciones and the user routes under oidc/yo/autorizaciones call different
        /// use-case methods and require different permissions.
        /// </summary>
        private readonly ICasosDeUsoAutorizaciones<TUsuario> _casosDeUsoAutorizaciones;

        /// <summary>
        /// Constructor de la clase AutorizacionesController
        /// </summary>
        /// <param name="casosDeUsoAutorizaciones">Servicios para las autorizaciones</param>
        public AutorizacionesController(ICasosDeUsoAutorizaciones<TUsuario> casosDeUsoAutorizaciones) {
            // The null guard makes a missing service registration fail when the controller is
            // built, not during a request.
            _casosDeUsoAutorizaciones = casosDeUsoAutorizaciones ?? throw new ArgumentNullException(nameof(casosDeUsoAutorizaciones));
        }

        /// <summary>
        /// Listado de autorizaciones
        /// </summary>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Listado de autorizaciones</returns>
        /// <response code="200">Retorna el listado de las autorizaciones</response>
        [HttpGet("oidc/autorizaciones", Name = nameof(GetAutorizaciones))]
        [FiltrosOData]
        [Permiso("oidc.autorizaciones.view")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(summary: "Listado de autorizaciones", description: "Obtiene el listado de las autorizaciones")]
        public async Task<ActionResult<IQueryable<Autorizacion<TUsuario>>>> GetAutorizaciones([ODataQueryParameterBinding] ODataQueryOptions<Autorizacion<TUsuario>> query, CancellationToken cancellationToken) {
            // This is the administrator listing, gated by oidc.autorizaciones.view. It passes no
            // user id, so this action places no restriction on whose authorizations are listed.
            var respuesta = await _casosDeUsoAutorizaciones.GetAutorizacionesAsync(
                query,
                cancellationToken);
            // This action always returns 200, including when the list is empty.
            return Ok(respuesta);
        }

        /// <summary>
        /// Ficha de autorización
        /// </summary>
        /// <param name="id">Identificador de la autorización</param>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Ficha de la autorización</returns>
        /// <response code="200">Retorna la ficha de la autorización</response>
        /// <seealso cref="Autorizacion<TUsuario>"/>
        [HttpGet("oidc/autorizaciones/{id}", Name = nameof(GetAutorizacion))]
        [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
        [Permiso("oidc.autorizaciones.view")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(summary: "Ficha de autorización", description: "Obtiene la autorización")]
        public async Task<ActionResult<Autorizacion<TUsuario>>> GetAutorizacion([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Autorizacion<TUsuario>> query, CancellationToken cancellationToken) {
            // The id is a raw route string, and this action has no not-found branch of its own.
            var respuesta = await _casosDeUsoAutorizaciones.GetAutorizacionAsync(
                id,
                query,
                cancellationToken);
            // Only Select and Expand are listed for this single-record route, so list-style
            // options are not among those allowed here.
            return Ok(respuesta);
        }

        /// <summary>
        /// Borrado de autorización
        /// </summary>
        /// <param name="id">Identificador de la autorización</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns></returns>
        /// <response code="204"></response>
        /// <response code="400">Si la autorización es nula</response>
        /// <response code="500">Problema en el backend</response>
        /// <seealso cref="Autorizacion<TUsuario>"/>
        [HttpDelete("oidc/autorizaciones/{id}", Name = nameof(DeleteAutorizacion))]
        [ODataAttributeRouting]
        [Permiso("oidc.autorizaciones.delete")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [SwaggerOperation(summary: "Borrado de autorización", description: "Elimina la autorización")]
        public async Task<ActionResult> DeleteAutorizacion([FromRoute] string id, CancellationToken cancellationToken) {
            // Unlike the user route, this revokes by id alone under oidc.autorizaciones.delete.
            // This action does not check who owns the authorization.
            await _casosDeUsoAutorizaciones.DeleteAutorizacionAsync(
                id,
                cancellationToken);
            // 204 is sent only after the use case returns. An exception from it is not caught here
            // and skips this response.
            return NoContent();
        }

        /// <summary>
        /// Listado de mis autorizaciones del usuario
        /// </summary>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Listado de autorizaciones del usuario</returns>
        /// <response code="200">Retorna el listado de las autorizaciones del usuario</response>
        [HttpGet("oidc/yo/autorizaciones", Name = nameof(GetMisAutorizaciones))]
        [FiltrosOData]
        [Permiso("yo.oidc.autorizaciones.view")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(summary: "Listado de autorizaciones del usuario", description: "Obtiene el listado de las autorizaciones del usuario")]
        public async Task<ActionResult<IQueryable<Autorizacion<TUsuario>>>> GetMisAutorizaciones([ODataQueryParameterBinding] ODataQueryOptions<Autorizacion<TUsuario>> query, CancellationToken cancellationToken) {
            // No user id comes from the request. Whose authorizations are returned is decided
            // inside GetMisAutorizacionesAsync, and the yo permission is what separates this route
            // from the administrator listing.
            var respuesta = await _casosDeUsoAutorizaciones.GetMisAutorizacionesAsync(
                query,
                cancellationToken);
            // This action always returns 200, including when the user has no authorizations.
            return Ok(respuesta);
        }

        /// <summary>
        /// Ficha de autorización del usuario
        /// </summary>
        /// <param name="id">Identificador de la autorización</param>
        /// <param name="query">Opciones OData</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns>Ficha de la autorización del usuario</returns>
        /// <response code="200">Retorna la ficha de la autorización</response>
        /// <seealso cref="Autorizacion<TUsuario>"/>
        [HttpGet("oidc/yo/autorizaciones/{id}", Name = nameof(GetMiAutorizacion))]
        [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
        [Permiso("yo.oidc.autorizaciones.view")]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(summary: "Ficha de autorización del usuario", description: "Obtiene la autorización del usuario")]
        public async Task<ActionResult<Autorizacion<TUsuario>>> GetMiAutorizacion([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Autorizacion<TUsuario>> query, CancellationToken cancellationToken) {
            // This route takes the same id as the administrator route but calls a separate
            // use-case method. Any limit to the caller's own records is applied there.
            var respuesta = await _casosDeUsoAutorizaciones.GetMiAutorizacionAsync(
                id,
                query,
                cancellationToken);
            // This action has no not-found or ownership branch, so the status comes from the use
            // case's result or its exception.
            return Ok(respuesta);
        }

        /// <summary>
        /// Borrado de autorización del usuario
        /// </summary>
        /// <param name="id">Identificador de la autorización</param>
        /// <param name="cancellationToken">Monitor de cancelacion</param>
        /// <returns></returns>
        /// <response code="204"></response>
        /// <response code="400">Si la autorización es nula</response>
        /// <response code="500">Problema en el backend</response>
        /// <seealso cref="Autorizacion<TUsuario>"/>
        [HttpDelete("oidc/yo/autorizaciones/{id}", Name = nameof(DeleteMiAutorizacion))]
        [ODataAttributeRouting]
        [Permiso("yo.oidc.autorizaciones.delete")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [SwaggerOperation(summary: "Borrado de autorización del usuario", description: "Elimina la autorización del usuario")]
        public async Task<ActionResult> DeleteMiAutorizacion([FromRoute] string id, CancellationToken cancellationToken) {
            // This route requires yo.oidc.autorizaciones.delete rather than the administrator
            // delete permission, and calls the user-scoped use-case method.
            await _casosDeUsoAutorizaciones.DeleteMiAutorizacionAsync(
                id,
                cancellationToken);
            // This line is reached only when the use case completes without throwing.
            return NoContent();
        }
    }
}
