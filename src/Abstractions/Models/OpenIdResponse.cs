/*
 * Holds a flat, settable copy of selected OpenIddict response parameters, either filled one by one
 * or copied from an OpenIddictResponse.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Models;
/// <summary>
/// Internal, so only its own assembly can create or read it.
/// </summary>
internal class OpenIdResponse
{
    /// <summary>
    /// Leaves every property null, for callers that set only the fields they need.
    /// </summary>
    public OpenIdResponse()
    {
        
    }

    /// <summary>
    /// Copies each listed property straight across without conversion, so an ExpiresIn of 3600
    /// stays 3600 and any absent value stays null; response parameters not named here are not
    /// carried over, and a null response throws NullReferenceException on the first access.
    /// </summary>
    public OpenIdResponse(OpenIddictResponse response)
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

    public string? AccessToken { get; set; }
    public string? Code { get; set; }
    public string? DeviceCode { get; set; }
    public string? Error { get; set; }
    public string? ErrorDescription { get; set; }
    public string? ErrorUri { get; set; }
    /// <summary>
    /// A long, not an int, matching the type read from the OpenIddict response.
    /// </summary>
    public long? ExpiresIn { get; set; }
    public string? IdToken { get; set; }
    public string? Iss { get; set; }
    public string? IssuedTokenType { get; set; }
    public string? RefreshToken { get; set; }
    public string? RequestUri { get; set; }
    public string? Scope { get; set; }
    public string? State { get; set; }
    public string? TokenType { get; set; }
    public string? UserCode { get; set; }
    public string? VerificationUri { get; set; }
    public string? VerificationUriComplete { get; set; }
}
