using System.Runtime.Serialization;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Defines the client types supported by OpenIddict.
/// </summary>
public enum ClientType
{
	/// <summary>
	/// Indicates that the application is a confidential client, i.e able to maintain the confidentiality of its credentials.
	/// </summary>
	[EnumMember (Value = "confidential")]
	Confidential,

	/// <summary>
	/// Indicates that the application is a public client, i.e not able to maintain the confidentiality of its credentials.
	/// </summary>
	[EnumMember (Value = "public")]
	Public
}
