using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.OData.Atributos;
using Dalrazo.OpenId.CasosDeUso;
using Dalrazo.OpenId.Modelos.Dtos;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Controladores;

/// <summary>
/// Controlador para sesiones
/// </summary>
[ApiController]
[Authorize]
public class SesionesController : ControllerBase
{
    private readonly ICasosDeUsoSesiones _sessionUseCases;

    /// <summary>
    /// Constructor del controlador de sesiones
    /// </summary>
    /// <param name="sessionUseCases"></param>
    public SesionesController(ICasosDeUsoSesiones sessionUseCases)
    {
        // A null dependency throws at construction, so the action methods never need to check
        // _sessionUseCases.
        _sessionUseCases = sessionUseCases ?? throw new ArgumentNullException(nameof(sessionUseCases));
    }

    /// <summary>
    /// Obtiene el listado de las sesiones
    /// </summary>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet("sesiones", Name = "GetSessions")]
    [Permiso("oidc.sesiones.view")]
    [FiltrosOData]
    [ODataAttributeRouting]
    [ProducesResponseType(200)]
    [SwaggerOperation("Listado de sesiones", description: "Obtiene el listado de las sesiones")]
    public async Task<ActionResult<IQueryable<Sesion>>> GetSessions([ODataQueryParameterBinding] ODataQueryOptions<Sesion> query, CancellationToken cancellationToken)
    {
        // The unrestricted [FiltrosOData] here allows the full set of default options, while the
        // single-session routes limit callers to $expand and $select.
        var sessions = await _sessionUseCases.GetSesionesAsync(query, cancellationToken);

        return Ok(sessions);
    }

    /// <summary>
    /// Obtiene la sesión
    /// </summary>
    /// <param name="id"></param>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet("sesiones/{id}", Name = "GetSession")]
    [Permiso("oidc.sesiones.view")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [ODataAttributeRouting]
    [ProducesResponseType(200)]
    [SwaggerOperation("Ficha de sesión", description: "Obtiene la sesión")]
    public async Task<ActionResult<Sesion>> GetSession([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Sesion> query, CancellationToken cancellationToken)
    {
        // The id is kept as a string and passed on without checks, so any format rules belong to
        // the use case.
        var session = await _sessionUseCases.GetSesionAsync(id, query, cancellationToken);

        return Ok(session);
    }

    /// <summary>
    /// Elimina la sesión
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpDelete("sesiones/{id}", Name = "DeleteSession")]
    [Permiso("oidc.sesiones.delete")]
    [ODataAttributeRouting]
    [ProducesResponseType(204)]
    [SwaggerOperation("Borrado de sesión", description: "Elimina la sesión")]
    public async Task<ActionResult> DeleteSession([FromRoute] string id, CancellationToken cancellationToken)
    {
        // This route and "yo/sesiones/{id}" both take a raw id. This one also asks for the
        // "oidc.sesiones.delete" permission; the other is left to its own use case method.
        await _sessionUseCases.DeleteSesionAsync(id, cancellationToken);

        // 204 carries no body, matching the absence of query options on this action.
        return NoContent();
    }

    /// <summary>
    /// Obtiene el listado de las sesiones del usuario
    /// </summary>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet("yo/sesiones", Name = "GetMySessions")]
    [FiltrosOData]
    [ODataAttributeRouting]
    [ProducesResponseType(200)]
    [SwaggerOperation("Listado de sesiones del usuario", description: "Obtiene el listado de las sesiones del usuario")]
    public async Task<ActionResult<IQueryable<Sesion>>> GetMySessions([ODataQueryParameterBinding] ODataQueryOptions<Sesion> query, CancellationToken cancellationToken)
    {
        // No user id is passed in. Limiting the list to the caller's own sessions can only come
        // from the request context inside the use case, so the list never widens to other users
        // here.
        var sessions = await _sessionUseCases.GetMiSesionsAsync(query, cancellationToken);

        return Ok(sessions);
    }

    /// <summary>
    /// Obtiene la sesión del usuario
    /// </summary>
    /// <param name="id"></param>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet("yo/sesiones/{id}", Name = "GetMySession")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [ODataAttributeRouting]
    [ProducesResponseType(200)]
    [SwaggerOperation("Ficha de sesión del usuario", description: "Obtiene la sesión del usuario")]
    public async Task<ActionResult<Sesion>> GetMySession([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Sesion> query, CancellationToken cancellationToken)
    {
        // This is the same route shape as the administrative lookup, but it goes through a
        // separate use case method. That keeps access to another user's session decided apart from
        // the administrative path.
        var session = await _sessionUseCases.GetMiSesionAsync(id, query, cancellationToken);

        return Ok(session);
    }

    /// <summary>
    /// Elimina la sesión del usuario
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpDelete("yo/sesiones/{id}", Name = "DeleteMySession")]
    [ODataAttributeRouting]
    [ProducesResponseType(204)]
    [SwaggerOperation("Borrado de sesión del usuario", description: "Elimina la sesión del usuario")]
    public async Task<ActionResult> DeleteMySession([FromRoute] string id, CancellationToken cancellationToken)
    {
        // Ending the caller's own session goes through its own method and does not reuse
        // DeleteSesionAsync. Merging the two would lose the split between self-service and
        // administrative deletion.
        await _sessionUseCases.DeleteMiSesionAsync(id, cancellationToken);

        return NoContent();
    }
}
