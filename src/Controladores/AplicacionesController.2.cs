/*
 * Exposes create, read, update and delete HTTP endpoints for authorized client applications, and
 * hands every action to one injected use-case service. Each action first passes the class-level
 * authentication requirement and its own Permiso permission check. It then passes the bound OData
 * query options through unapplied, so filtering and shaping happen in the use case. Write actions
 * call ValidaModelState before the use case is reached. The injected service is the only state the
 * controller holds.
 */
using Dalrazo.Mvc.Extensiones;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.OData.Atributos;
using Dalrazo.OpenId.Modelos.Dtos;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Swashbuckle.AspNetCore.Annotations;
using Dalrazo.OpenId.CasosDeUso;

namespace Dalrazo.OpenId.Controladores;

/// <summary>
/// Controlador para aplicaciones
/// </summary>
[ApiController]
[Authorize]
public class AplicacionesController : ControllerBase
{
    /// <summary>
    /// This is the sole dependency, and every action forwards to it, so the behaviour of each
    /// endpoint beyond routing and permissions lives behind this interface.
    /// </summary>
    private readonly ICasosDeUsoAplicaciones _casosDeUsoAplicaciones;

    /// <summary>
    /// Constructor del controlador de aplicaciones
    /// </summary>
    /// <param name="casosDeUsoAplicaciones"></param>
    public AplicacionesController(ICasosDeUsoAplicaciones casosDeUsoAplicaciones)
    {
        // The constructor fails fast on a null injection, so the actions can use the field without
        // null checks.
        _casosDeUsoAplicaciones = casosDeUsoAplicaciones ?? throw new ArgumentNullException(nameof(casosDeUsoAplicaciones));
    }

    /// <summary>
    /// Obtiene el listado de las aplicaciones cliente autorizadas
    /// </summary>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet("aplicaciones", Name = "GetAplicaciones")]
    [Permiso("oidc.aplicaciones.view")]
    [FiltrosOData]
    [ODataAttributeRouting]
    [ProducesResponseType(200)]
    [SwaggerOperation("Listado de aplicaciones", description: "Obtiene el listado de las aplicaciones cliente autorizadas")]
    public async Task<ActionResult<IQueryable<Aplicacion>>> GetAplicaciones([ODataQueryParameterBinding] ODataQueryOptions<Aplicacion> query, CancellationToken cancellationToken)
    {
        // The list route uses FiltrosOData with no Permitidos restriction, unlike the single-item
        // routes that allow only Expand and Select. The options reach the use case unapplied, and
        // it decides how they shape the returned query.
        var applications = await _casosDeUsoAplicaciones.GetAplicacionesAsync(query, cancellationToken);

        return Ok(applications);
    }

    /// <summary>
    /// Obtiene la aplicación cliente autorizada
    /// </summary>
    /// <param name="id"></param>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet("aplicaciones/{id}", Name = "GetAplicacion")]
    [Permiso("oidc.aplicaciones.view")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [ODataAttributeRouting]
    [ProducesResponseType(200)]
    [SwaggerOperation("Ficha de aplicación", description: "Obtiene la aplicación cliente autorizada")]
    public async Task<ActionResult<Aplicacion>> GetAplicacion([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Aplicacion> query, CancellationToken cancellationToken)
    {
        // The id arrives as a raw route string. The result when no application matches is decided
        // by the use case, since the controller returns whatever it gets inside Ok.
        var application = await _casosDeUsoAplicaciones.GetAplicacionAsync(id, query, cancellationToken);

        return Ok(application);
    }

    /// <summary>
    /// Crea una aplicación cliente autorizada
    /// </summary>
    /// <param name="application"></param>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost("aplicaciones", Name = "PostAplicacion")]
    [Permiso("oidc.aplicaciones.create")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [ODataAttributeRouting]
    [ProducesResponseType(201)]
    [SwaggerOperation("Creación de aplicación", description: "Crea una aplicación cliente autorizada")]
    public async Task<ActionResult<Aplicacion>> PostAplicacion([FromBody] Aplicacion application, [ODataQueryParameterBinding] ODataQueryOptions<Aplicacion> query, CancellationToken cancellationToken)
    {
        // This runs before the use-case call, so any rejection it raises stops the request before
        // anything is created.
        this.ValidaModelState();

        // The query options are passed along with the new application, so any allowed $expand or
        // $select shapes the created result that is returned.
        var creatednapplication = await _casosDeUsoAplicaciones.PostAplicacionAsync(application, query, cancellationToken);

        return Ok(creatednapplication);
    }

    /// <summary>
    /// Edita la aplicación cliente autorizada
    /// </summary>
    /// <param name="id"></param>
    /// <param name="application"></param>
    /// <param name="query"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPut("aplicaciones/{id}", Name = "PutAplicacion")]
    [Permiso("oidc.aplicaciones.edit")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [ODataAttributeRouting]
    [ProducesResponseType(200)]
    [SwaggerOperation("Edición de aplicación", description: "Edita la aplicación cliente autorizada")]
    public async Task<ActionResult<Aplicacion>> PutAplicacion([FromRoute] string id, [FromBody] Aplicacion application, [ODataQueryParameterBinding] ODataQueryOptions<Aplicacion> query, CancellationToken cancellationToken)
    {
        // This uses the same ordering as creation: validation runs before the update reaches the
        // use case.
        this.ValidaModelState();

        // Both the route id and the body are handed over together, and how they are reconciled is
        // left to the use case.
        var updatedApplication = await _casosDeUsoAplicaciones.PutAplicacionAsync(id, application, query, cancellationToken);

        return Ok(updatedApplication);
    }

    /// <summary>
    /// Elimina la aplicación cliente autorizada
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpDelete("aplicaciones/{id}", Name = "DeleteAplicacion")]
    [Permiso("oidc.aplicaciones.delete")]
    [ODataAttributeRouting]
    [ProducesResponseType(204)]
    [SwaggerOperation("Borrado de aplicación", description: "Elimina la aplicación cliente autorizada")]
    public async Task<ActionResult> DeleteAplicacion([FromRoute] string id, CancellationToken cancellationToken)
    {
        // No query options are bound here. On success the action answers 204 with an empty body
        // instead of returning the deleted entity.
        await _casosDeUsoAplicaciones.DeleteAplicacionAsync(id, cancellationToken);

        return NoContent();
    }
}
