using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// Geolocalización de la dirección IP desde la que se abrió una sesión.
/// </summary>
[SwaggerSchema(Description = "Geolocalización de la dirección IP desde la que se abrió una sesión.")]
public class GeoLocalizacion
{
    /// <summary>
    /// Dirección IP; es también la clave de la entidad en el modelo OData.
    /// </summary>
    [Key]
    [SwaggerSchema(ReadOnly = true, Description = "Dirección IP.")]
    public string? Ip { get; set; }

    [SwaggerSchema(ReadOnly = true, Description = "País.")]
    public string? Pais { get; set; }

    [SwaggerSchema(ReadOnly = true, Description = "Región.")]
    public string? Region { get; set; }

    [SwaggerSchema(ReadOnly = true, Description = "Ciudad.")]
    public string? Ciudad { get; set; }

    [SwaggerSchema(ReadOnly = true, Description = "Código postal.")]
    public string? CodigoPostal { get; set; }

    [SwaggerSchema(ReadOnly = true, Description = "Latitud.")]
    public double? Latitud { get; set; }

    [SwaggerSchema(ReadOnly = true, Description = "Longitud.")]
    public double? Longitud { get; set; }

    [SwaggerSchema(ReadOnly = true, Description = "Proveedor de internet.")]
    public string? Isp { get; set; }
}
