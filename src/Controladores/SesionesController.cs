/*
 * Serves HTTP endpoints that list, read and delete sessions, with each action forwarding straight
 * to the injected session use cases. Reads answer 200 and deletes answer 204. The routes come in
 * two parallel groups: oidc/sesiones, guarded by oidc.sesiones permissions, and oidc/yo/sesiones,
 * guarded by yo.oidc.sesiones permissions and calling the Mis/Mi use-case methods. OData query
 * options are bound from the request and handed to the use cases as they are, without being
 * applied in this controller.
 */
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

namespace Dalrazo.OpenId.Controladores;

/// <summary>
/// Controlador de gestión de sesiones.
/// </summary>
[ApiController]
[Authorize]
public class SesionesController<TUsuario> : ControllerBase where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// This is the only dependency, and every action forwards to it, so the controller keeps no
    /// state of its own between requests.
    /// </summary>
    private readonly ICasosDeUsoSesiones<TUsuario> _sessionUseCases;

    public SesionesController(
        ICasosDeUsoSesiones<TUsuario> sessionUseCases)
    {
        // Throwing here turns a missing registration into an error when the controller is built,
        // not a NullReferenceException inside the first action.
        _sessionUseCases = sessionUseCases ?? throw new ArgumentNullException(nameof(sessionUseCases));
    }

    /// <summary>
    /// Listado de sesiones.
    /// </summary>
    /// <remarks>Obtiene el listado de las sesiones.</remarks>
    [HttpGet("oidc/sesiones", Name = nameof(GetSesiones))]
    [FiltrosOData]
    [Permiso("oidc.sesiones.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de sesiones", "Obtiene el listado de las sesiones")]
    public async Task<ActionResult<IQueryable<Sesion<TUsuario>>>> GetSesiones(
        [ODataQueryParameterBinding] ODataQueryOptions<Sesion<TUsuario>> query, CancellationToken cancellationToken)
    {
        // The query options go to the use case unapplied. Whatever it returns, including an empty
        // sequence, is sent back through Ok.
        var sesiones = await _sessionUseCases.GetSesionesAsync(query, cancellationToken);
        return Ok(sesiones);
    }

    /// <summary>
    /// Ficha de sesión.
    /// </summary>
    /// <remarks>Obtiene la sesión.</remarks>
    [HttpGet("oidc/sesiones/{id}", Name = nameof(GetSesion))]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [Permiso("oidc.sesiones.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de sesión", "Obtiene la sesión")]
    public async Task<ActionResult<Sesion<TUsuario>>> GetSesion([FromRoute] string id,
        [ODataQueryParameterBinding] ODataQueryOptions<Sesion<TUsuario>> query, CancellationToken cancellationToken)
    {
        // Only Expand and Select are listed as permitted for this single-item read, while the list
        // action's FiltrosOData names no restriction. The route id and the options both pass to
        // the use case unchanged.
        var sesion = await _sessionUseCases.GetSesionAsync(id, query, cancellationToken);
        return Ok(sesion);
    }

    /// <summary>
    /// Borrado de sesión.
    /// </summary>
    /// <remarks>Elimina la sesión.</remarks>
    [HttpDelete("oidc/sesiones/{id}", Name = nameof(DeleteSesion))]
    [Permiso("oidc.sesiones.delete")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [SwaggerOperation("Borrado de sesión", "Elimina la sesión")]
    public async Task<ActionResult> DeleteSesion([FromRoute] string id,
        CancellationToken cancellationToken)
    {
        // The route id is passed on without any check here, so any check on that id happens in the
        // use case.
        await _sessionUseCases.DeleteSesionAsync(id, cancellationToken);
        // The response is 204 with no body whenever the use case completes without throwing.
        return NoContent();
    }

    /// <summary>
    /// Listado de sesiones del usuario.
    /// </summary>
    /// <remarks>Obtiene el listado de las sesiones del usuario.</remarks>
    [HttpGet("oidc/yo/sesiones", Name = nameof(GetMisSesiones))]
    [FiltrosOData]
    [Permiso("yo.oidc.sesiones.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de sesiones del usuario", "Obtiene el listado de las sesiones del usuario")]
    public async Task<ActionResult<IQueryable<Sesion<TUsuario>>>> GetMisSesiones(
        [ODataQueryParameterBinding] ODataQueryOptions<Sesion<TUsuario>> query, CancellationToken cancellationToken)
    {
        // This matches GetSesiones except for its route, its yo permission and the use-case method
        // it calls, GetMisSesionesAsync.
        var sesiones = await _sessionUseCases.GetMisSesionesAsync(query, cancellationToken);
        return Ok(sesiones);
    }

    /// <summary>
    /// Ficha de sesión del usuario.
    /// </summary>
    /// <remarks>Obtiene la sesión del usuario.</remarks>
    [HttpGet("oidc/yo/sesiones/{id}", Name = nameof(GetMiSesion))]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [Permiso("yo.oidc.sesiones.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de sesión del usuario", "Obtiene la sesión del usuario")]
    public async Task<ActionResult<Sesion<TUsuario>>> GetMiSesion([FromRoute] string id,
        [ODataQueryParameterBinding] ODataQueryOptions<Sesion<TUsuario>> query, CancellationToken cancellationToken)
    {
        // This mirrors GetSesion, with the same Expand and Select limit, but calls
        // GetMiSesionAsync under the yo view permission.
        var sesion = await _sessionUseCases.GetMiSesionAsync(id, query, cancellationToken);
        return Ok(sesion);
    }

    /// <summary>
    /// Borrado de sesión del usuario.
    /// </summary>
    /// <remarks>Elimina la sesión del usuario.</remarks>
    [HttpDelete("oidc/yo/sesiones/{id}", Name = nameof(DeleteMiSesion))]
    [Permiso("yo.oidc.sesiones.delete")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [SwaggerOperation("Borrado de sesión del usuario", "Elimina la sesión del usuario")]
    public async Task<ActionResult> DeleteMiSesion([FromRoute] string id,
        CancellationToken cancellationToken)
    {
        // This mirrors DeleteSesion under the yo delete permission and calls DeleteMiSesionAsync.
        // Any failure comes from that call throwing, not from a check in this method.
        await _sessionUseCases.DeleteMiSesionAsync(id, cancellationToken);
        return NoContent();
    }
}
