using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Controladores;

/// <summary>
/// Respuesta información de usuario.
/// </summary>
[SwaggerSchema(Description = "Respuesta información de usuario.")]
public class UserInfoResponse
{
    /// <summary>
    /// Información.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object?> Info { get; set; } =
        new(StringComparer.Ordinal);
}
