/*
 * Wraps a redirect URI for JSON output, where it serializes under the name "redirectUri".
 */
using System.Text.Json.Serialization;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Primitives;
public class RedirectionResponse
{
    public RedirectionResponse(string redirectUri)
    {
        RedirectUri = redirectUri;
    }

    /// <summary>
    /// Equivalent to the constructor, with no check on the URI.
    /// </summary>
    public static RedirectionResponse Create(string uri)
    {
        return new RedirectionResponse(uri);
    }

    [JsonPropertyName("redirectUri")]
    public string RedirectUri { get; set; }
}
