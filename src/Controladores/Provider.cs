using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Controladores;

/// <summary>
/// Proveedor de identidad.
/// </summary>
[SwaggerSchema(Description = "Proveedor de identidad.")]
public class Provider
{
    /// <summary>
    /// Id del proveedor de identidad.
    /// </summary>
    [SwaggerSchema(Description = "Id del proveedor de identidad.")]
    public string? Id { get; set; }
    /// <summary>
    /// Nombre del proveedor de identidad.
    /// </summary>
    [SwaggerSchema(Description = "Nombre del proveedor de identidad.")]
    public string? Name { get; set; }
}
