/*
 * JSON error body for when consent is needed. The error code defaults to consent_required, and the
 * constructor supplies the application's name, image and scopes. ScopeDetails starts empty for
 * callers to fill.
 */
using System.Text.Json.Serialization;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Primitives;


public class ConsentRequiredError(string applicationName, string applicationImage, string[] scopes)
{
    [JsonPropertyName("error")]
    public string Error { get; set; } = "consent_required";

    [JsonPropertyName("applicationName")]
    public string ApplicationName { get; set; } = applicationName;
    [JsonPropertyName("applicationImage")]
    public string ApplicationImage { get; set; } = applicationImage;
    [JsonPropertyName("scopes")]
    public string[] Scopes { get; set; } = scopes;
    [JsonPropertyName("scopeDetails")]
    public Dictionary<string, string> ScopeDetails { get; set; } = [];
}
