using OpenIddict.Abstractions;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Controladores;

/// <summary>
/// Respuesta de acceso.
/// </summary>
[SwaggerSchema(Description = "Respuesta de acceso.")]
public class OpenIdResponse
{
    /// <summary>
    /// Creates an empty response with every field null.
    /// </summary>
    public OpenIdResponse()
    {
    }

    /// <summary>
    /// Copies only the parameters listed below, so any other parameter on the OpenIddict response
    /// is left out. The snake_case property names exist so that ASP.NET Core's default camelCase
    /// JSON policy writes the standard wire names, for example Access_token as "access_token" and
    /// Expires_in as "expires_in". Renaming a property changes the name clients receive.
    /// </summary>
    public OpenIdResponse(OpenIddictResponse response)
    {
        Access_token = response.AccessToken;
        Code = response.Code;
        Device_code = response.DeviceCode;
        Error = response.Error;
        Error_description = response.ErrorDescription;
        Error_uri = response.ErrorUri;
        // The lifetime is in seconds and is null when the response carries none. For example, 3600
        // means the access token expires one hour after issue.
        Expires_in = response.ExpiresIn;
        Id_token = response.IdToken;
        Iss = response.Iss;
        Issued_token_type = response.IssuedTokenType;
        Refresh_token = response.RefreshToken;
        Request_uri = response.RequestUri;
        Scope = response.Scope;
        State = response.State;
        Token_type = response.TokenType;
        User_code = response.UserCode;
        // Device-flow fields such as Device_code, User_code and the verification URIs are null on
        // other grant responses.
        Verification_uri = response.VerificationUri;
        Verification_uri_complete = response.VerificationUriComplete;
    }

    /// <summary>
    /// Token de acceso.
    /// </summary>
    [SwaggerSchema(Description = "Token de acceso.")]
    public string? Access_token { get; set; }

    /// <summary>
    /// Código.
    /// </summary>
    [SwaggerSchema(Description = "Código.")]
    public string? Code { get; set; }

    /// <summary>
    /// Código de dispositivo.
    /// </summary>
    [SwaggerSchema(Description = "Código de dispositivo.")]
    public string? Device_code { get; set; }

    /// <summary>
    /// Error.
    /// </summary>
    [SwaggerSchema(Description = "Error.")]
    public string? Error { get; set; }

    /// <summary>
    /// Detalle del error.
    /// </summary>
    [SwaggerSchema(Description = "Detalle del error.")]
    public string? Error_description { get; set; }

    /// <summary>
    /// Uri del error.
    /// </summary>
    [SwaggerSchema(Description = "Uri del error.")]
    public string? Error_uri { get; set; }

    /// <summary>
    /// Segundos tras los que expira el token de acceso.
    /// </summary>
    [SwaggerSchema(Description = "Segundos tras los que expira el token de acceso.")]
    public long? Expires_in { get; set; }

    /// <summary>
    /// Token de identidad.
    /// </summary>
    [SwaggerSchema(Description = "Token de identidad.")]
    public string? Id_token { get; set; }

    /// <summary>
    /// Emisor del token.
    /// </summary>
    [SwaggerSchema(Description = "Emisor del token.")]
    public string? Iss { get; set; }

    /// <summary>
    /// Tipo de token emitido.
    /// </summary>
    [SwaggerSchema(Description = "Tipo de token emitido.")]
    public string? Issued_token_type { get; set; }

    /// <summary>
    /// Token de refresco.
    /// </summary>
    [SwaggerSchema(Description = "Token de refresco.")]
    public string? Refresh_token { get; set; }

    /// <summary>
    /// Uri de petición.
    /// </summary>
    [SwaggerSchema(Description = "Uri de petición.")]
    public string? Request_uri { get; set; }

    /// <summary>
    /// Alcances.
    /// </summary>
    [SwaggerSchema(Description = "Alcances.")]
    public string? Scope { get; set; }

    /// <summary>
    /// Estado.
    /// </summary>
    [SwaggerSchema(Description = "Estado.")]
    public string? State { get; set; }

    /// <summary>
    /// Tipo de token.
    /// </summary>
    [SwaggerSchema(Description = "Tipo de token.")]
    public string? Token_type { get; set; }

    /// <summary>
    /// Código de usuario.
    /// </summary>
    [SwaggerSchema(Description = "Código de usuario.")]
    public string? User_code { get; set; }

    /// <summary>
    /// Uri de verificación.
    /// </summary>
    [SwaggerSchema(Description = "Uri de verificación.")]
    public string? Verification_uri { get; set; }

    /// <summary>
    /// Uri de verificación completa.
    /// </summary>
    [SwaggerSchema(Description = "Uri de verificación completa.")]
    public string? Verification_uri_complete { get; set; }
}
