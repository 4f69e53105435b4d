using System.Runtime.Serialization;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// The serialized form of each member is its full URN from EnumMember. Values under urn:ietf are
/// standard OAuth token type identifiers, and values under urn:openiddict are specific to
/// OpenIddict. Renaming a member keeps the stored value, but editing a URN changes it.
/// </summary>
public enum TokenType
{
	/// <summary>
	/// Access token type.
	/// </summary>
	[EnumMember (Value = "urn:ietf:params:oauth:token-type:access_token")]
	AccessToken,

	/// <summary>
	/// Refresh token type.
	/// </summary>
	[EnumMember (Value = "urn:ietf:params:oauth:token-type:refresh_token")]
	RefreshToken,

	/// <summary>
	/// Identity token type.
	/// </summary>
	[EnumMember (Value = "urn:ietf:params:oauth:token-type:id_token")]
	IdentityToken,

	/// <summary>
	/// Generic JSON Web Token (JWT) token type.
	/// </summary>
	[EnumMember (Value = "urn:ietf:params:oauth:token-type:jwt")]
	GenericJsonWebToken,

	/// <summary>
	/// Generic SAML 1.0/1.1 assertion token type.
	/// </summary>
	[EnumMember (Value = "urn:ietf:params:oauth:token-type:saml1")]
	GenericSaml1Assertion,

	/// <summary>
	/// Generic SAML 2.0 assertion token type.
	/// </summary>
	[EnumMember (Value = "urn:ietf:params:oauth:token-type:saml2")]
	GenericSaml2Assertion,

	/// <summary>
	/// Authorization code token type (not officially registered at the IANA level).
	/// </summary>
	[EnumMember (Value = "urn:openiddict:params:oauth:token-type:authorization_code")]
	AuthorizationCode,

	/// <summary>
	/// Client assertion token type (not officially registered at the IANA level).
	/// </summary>
	[EnumMember (Value = "urn:openiddict:params:oauth:token-type:client_assertion")]
	ClientAssertion,

	/// <summary>
	/// Device code token type (not officially registered at the IANA level).
	/// </summary>
	[EnumMember (Value = "urn:openiddict:params:oauth:token-type:device_code")]
	DeviceCode,

	/// <summary>
	/// Request token token type (not officially registered at the IANA level).
	/// </summary>
	[EnumMember (Value = "urn:openiddict:params:oauth:token-type:request_token")]
	RequestToken,

	/// <summary>
	/// State token type.
	/// </summary>
	[EnumMember (Value = "urn:openiddict:params:oauth:token-type:state_token")]
	StateToken,

	/// <summary>
	/// User code token type (not officially registered at the IANA level).
	/// </summary>
	[EnumMember (Value = "urn:openiddict:params:oauth:token-type:user_code")]
	UserCode,

	/// <summary>
	/// Userinfo token token type (not officially registered at the IANA level).
	/// </summary>
	[EnumMember (Value = "urn:openiddict:params:oauth:token-type:userinfo_token")]
	UserInfoToken
}
