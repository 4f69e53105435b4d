using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Controladores;

/// <summary>
/// Error de consentimiento.
/// </summary>
[SwaggerSchema(Description = "Error de consentimiento.")]
public class ConsentRequiredError
{
    /// <summary>
    /// The error code is fixed to "consent_required" here. The application image may be null, while
    /// the name and scopes are expected to be set.
    /// </summary>
    public ConsentRequiredError(string applicationName, string? applicationImage, ScopeInfo[] scopes)
    {
        // Callers can tell a consent prompt from other failures by this code, so keep it in step
        // with any client that checks it.
        Error = "consent_required";
        ApplicationName = applicationName;
        ApplicationImage = applicationImage;
        Scopes = scopes;
    }

    /// <summary>
    /// Error.
    /// </summary>
    [SwaggerSchema(Description = "Error.")]
    [JsonPropertyName("error")]
    public string Error { get; set; }

    /// <summary>
    /// Nombre de aplicación cliente.
    /// </summary>
    [SwaggerSchema(Description = "Nombre de aplicación cliente.")]
    [JsonPropertyName("applicationName")]
    public string ApplicationName { get; set; }

    /// <summary>
    /// Imagen de aplicación cliente.
    /// </summary>
    [SwaggerSchema(Description = "Imagen de aplicación cliente.")]
    [JsonPropertyName("applicationImage")]
    public string? ApplicationImage { get; set; }

    /// <summary>
    /// Alcances.
    /// </summary>
    [SwaggerSchema(Description = "Alcances.")]
    [JsonPropertyName("scopes")]
    public ScopeInfo[] Scopes { get; set; }

    /// <summary>
    /// Información de alcance.
    /// </summary>
    [SwaggerSchema(Description = "Información de alcance.")]
    public class ScopeInfo
    {
        /// <summary>
        /// Identificador de alcance.
        /// </summary>
        [SwaggerSchema(Description = "Identificador de alcance.")]
        public string? Id { get; set; }

        /// <summary>
        /// Nombre de alcance.
        /// </summary>
        [SwaggerSchema(Description = "Nombre de alcance.")]
        public string? DisplayName { get; set; }

        /// <summary>
        /// Descripción de alcance.
        /// </summary>
        [SwaggerSchema(Description = "Descripción de alcance.")]
        public string? Description { get; set; }
    }
}
