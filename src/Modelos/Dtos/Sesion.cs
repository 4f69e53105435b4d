using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Modelos;
using Swashbuckle.AspNetCore.Annotations;
using System;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// Sesion.
/// </summary>
[SwaggerSchema(Description = "Sesion.")]
public class Sesion<TUsuario> where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Identificador de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador de la sesion.")]
    public required string Id { get; set; }

    /// <summary>
    /// Geolocalización asociada a la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Geolocalización asociada a la sesion.")]
    public GeoLocalizacion? GeoLocalizacion { get; set; }

    /// <summary>
    /// Agente de usuario asociado a la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Agente de usuario asociado a la sesion.")]
    public string? AgenteDeUsuario { get; set; }

    /// <summary>
    /// Fecha de creación de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Fecha de creación de la sesion.")]
    public required DateTimeOffset FechaCreacion { get; set; }

    /// <summary>
    /// Fecha de expiración de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Fecha de expiración de la sesion.")]
    public DateTimeOffset? FechaExpiracion { get; set; }

    /// <summary>
    /// Fecha de redención de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Fecha de redención de la sesion.")]
    public DateTimeOffset? DateRedencion { get; set; }

    /// <summary>
    /// Estado de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Estado de la sesion.")]
    public required Estado Estado { get; set; }

    /// <summary>
    /// Proveedor de identidad asociado a la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Proveedor de identidad asociado a la sesion.")]
    public string? NombreProveedor { get; set; }

    /// <summary>
    /// Fecha y hora de la última actividad registrada de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Fecha y hora de la última actividad registrada de la sesion.")]
    public DateTimeOffset? UltimaActividad { get; set; }

    /// <summary>
    /// Identificador del usuario de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario de la sesion.")]
    public required string IdUsuario { get; set; }

    /// <summary>
    /// Usuario de la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Usuario de la sesion.")]
    public TUsuario? Usuario { get; set; }

    /// <summary>
    /// Identificador de la aplicación cliente asociada a la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador de la aplicación cliente asociada a la sesion.")]
    public required string IdAplicacion { get; set; }

    /// <summary>
    /// Aplicación cliente asociada a la sesion.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Aplicación cliente asociada a la sesion.")]
    public Aplicacion<TUsuario>? Aplicacion { get; set; }
}
