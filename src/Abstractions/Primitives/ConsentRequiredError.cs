using System.Text.Json.Serialization;

namespace Dalrazo.OpenId.Abstractions.Primitives;

/// <summary>
/// Representa un error de consentimiento en una solicitud de autenticación de identificación abierta.
/// </summary>
public class ConsentRequiredError 
{
    /// <summary>
    /// Builds the payload returned when the user must grant consent. The error code is fixed here,
    /// so callers only supply the application and its scopes.
    /// </summary>
    public ConsentRequiredError(string applicationName, string applicationImage, string[] scopes)
    {
        // This value is the contract clients check for, so changing it breaks every caller that
        // tests for it.
        Error = "consent_required";
        ApplicationName = applicationName;
        ApplicationImage = applicationImage;
        Scopes = scopes;
    }

    /// <summary>
    /// El error asociado a la solicitud de consentimiento. Siempre será "consent_required".
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get;  set; }

    /// <summary>
    /// El nombre de la aplicación para la que se solicita el consentimiento.
    /// </summary>
    [JsonPropertyName("applicationName")]
    public string ApplicationName { get; set; }

    /// <summary>
    /// Una URL que apunta a la imagen de la aplicación para la que se solicita el consentimiento.
    /// </summary>
    [JsonPropertyName("applicationImage")]
    public string ApplicationImage { get; set; }

    /// <summary>
    /// La lista de ámbitos para los que se solicita el consentimiento.
    /// </summary>
    [JsonPropertyName("scopes")]
    public string[] Scopes { get; set; }
    /// <summary>
    /// Maps a scope to its description. It starts empty, so it serializes as an empty object rather
    /// than null when no details are added.
    /// </summary>
    [JsonPropertyName("scopeDetails")]
    public Dictionary<string, string> ScopeDetails { get; set; } = [];
}
