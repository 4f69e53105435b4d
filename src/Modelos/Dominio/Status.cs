using System.Runtime.Serialization;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Status associated to a token.
/// </summary>
public enum Status
{
	/// <summary>
	/// Indicates that the request is inactive and cannot be used immediately.
	/// </summary>
	[EnumMember (Value = "inactive")]
	Inactive,

	/// <summary>
	/// Indicates that the request has been redeemed.
	/// </summary>
	[EnumMember (Value = "redeemed")]
	Redeemed,

	/// <summary>
	/// Indicates that the request has been rejected.
	/// </summary>
	[EnumMember (Value = "rejected")]
	Rejected,

	/// <summary>
	/// Indicates that the request has been revoked.
	/// </summary>
	[EnumMember (Value = "revoked")]
	Revoked,

	/// <summary>
	/// Indicates that the request is valid.
	/// </summary>
	[EnumMember (Value = "valid")]
	Valid
}
