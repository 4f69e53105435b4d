/*
 * API form of a session, carrying the domain Session's members under Spanish names without its
 * Application navigation property. The Swagger schema marks every property read-only, so the whole
 * type is documented as output that clients cannot set.
 */
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

public class Sesion
{
    [SwaggerSchema(ReadOnly = true)] public required string Id { get; set; }

    [SwaggerSchema(ReadOnly = true)] public required string Sujeto { get; set; }
    [SwaggerSchema(ReadOnly = true)] public required GeoLocalizacion GeoLocalizacion { get; set; }

    [SwaggerSchema(ReadOnly = true)] public string? AgenteDeUsuario { get; set; }

    [SwaggerSchema(ReadOnly = true)] public required DateTimeOffset FechaCreacion { get; set; }

    [SwaggerSchema(ReadOnly = true)] public DateTimeOffset? FechaExpiracion { get; set; }

    [SwaggerSchema(ReadOnly = true)] public DateTimeOffset? DateRedencion { get; set; }

    [SwaggerSchema(ReadOnly = true)] public required Status Estado { get; set; }

    [SwaggerSchema(ReadOnly = true)] public string? NombreProveedor { get; set; }


    /// <summary>
    /// Carries the application's id in place of a nested application object.
    /// </summary>
    [SwaggerSchema(ReadOnly = true)] public required string AplicacionId { get; set; }
}
