/*
 * Holds a plain, settable copy of the OAuth 2.0 and OpenID Connect parameters read from an
 * OpenIddict response. Values are taken once, when the object is built from that response, or
 * assigned later through the setters.
 */
namespace Dalrazo.OpenId.OpenIddict.Abstractions.Models;

internal class OpenIdResponse
{
    /// <summary>
    /// Leaves every property null (ExpiresIn included) so callers can fill in only the values they
    /// need.
    /// </summary>
    public OpenIdResponse()
    {
    }

    /// <summary>
    /// Takes a one-time snapshot of eighteen parameters; other parameters on the response are not
    /// carried over, and a null response throws at the first read.
    /// </summary>
    public OpenIdResponse(global::OpenIddict.Abstractions.OpenIddictResponse response)
    {
        AccessToken = response.AccessToken;
        Code = response.Code;
        DeviceCode = response.DeviceCode;
        Error = response.Error;
        ErrorDescription = response.ErrorDescription;
        ErrorUri = response.ErrorUri;
        ExpiresIn = response.ExpiresIn;
        IdToken = response.IdToken;
        Iss = response.Iss;
        IssuedTokenType = response.IssuedTokenType;
        RefreshToken = response.RefreshToken;
        RequestUri = response.RequestUri;
        Scope = response.Scope;
        State = response.State;
        TokenType = response.TokenType;
        UserCode = response.UserCode;
        VerificationUri = response.VerificationUri;
        VerificationUriComplete = response.VerificationUriComplete;
    }

    public string AccessToken { get; set; }
    public string Code { get; set; }
    public string DeviceCode { get; set; }
    public string Error { get; set; }
    public string ErrorDescription { get; set; }
    public string ErrorUri { get; set; }
    /// <summary>
    /// Nullable so a missing lifetime stays null rather than turning into zero.
    /// </summary>
    public long? ExpiresIn { get; set; }
    public string IdToken { get; set; }
    public string Iss { get; set; }
    public string IssuedTokenType { get; set; }
    public string RefreshToken { get; set; }
    public string RequestUri { get; set; }
    public string Scope { get; set; }
    public string State { get; set; }
    public string TokenType { get; set; }
    public string UserCode { get; set; }
    public string VerificationUri { get; set; }
    public string VerificationUriComplete { get; set; }
}
