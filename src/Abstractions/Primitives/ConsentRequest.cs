using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Dalrazo.OpenId.Abstractions.Primitives;


/// <summary>
/// Representa una solicitud de consentimiento para una aplicación específica y sus ámbitos.
/// </summary>
public class ConsentRequest 
{
    /// <summary>
    /// Required makes model validation reject a request that has no client_id, so callers can rely
    /// on it being set.
    /// </summary>
    [Required]
    [JsonPropertyName("client_id")]
    public required string ClientId { get; set; }

    /// <summary>
    /// The scopes are sent as a JSON array. An empty array still passes the Required check.
    /// </summary>
    [Required]
    [JsonPropertyName("scopes")]
    public required string[] Scopes { get; set; }
}
