/*
 * Request body with a client identifier and the requested scopes, both mapped to snake_case JSON
 * names and required for validation.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Primitives;

public class ConsentRequest
{
    [Required]
    [JsonPropertyName("client_id")]
    public required string ClientId { get; set; }

    [Required]
    [JsonPropertyName("scopes")]
    public required string[] Scopes { get; set; }
}
