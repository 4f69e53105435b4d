using System.Runtime.Serialization;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// The serialized values are the lowercase strings in EnumMember, not the member names.
/// </summary>
public enum AuthorizationType
{
	/// <summary>
	/// Indicates that the authorization will be invalidated after being used once.
	/// </summary>
	[EnumMember (Value = "ad-hoc")]
	AdHoc,

	/// <summary>
	/// Indicates that the authorization is a permanent authorization which can be used more than once.
	/// </summary>
	[EnumMember (Value = "permanent")]
	Permanent
}
