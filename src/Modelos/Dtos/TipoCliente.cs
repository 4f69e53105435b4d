using System.Runtime.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// Defines the client types supported by OpenIddict.
/// </summary>
[SwaggerSchema (Description = "Tipo de cliente.")]
public enum TipoCliente
{
	/// <summary>
	/// Quiere decir que la aplicación es de tipo confidencial, es decir, es capaz de mantener la confidencialidad de sus credenciales.
	/// </summary>
	[EnumMember (Value = "Confidencial")]
	Confidencial,

	/// <summary>
	/// Indicates that the application is a public client, i.e not able to maintain the confidentiality of its credentials.
	/// </summary>
	[EnumMember (Value = "Publico")]
	Publico
}
