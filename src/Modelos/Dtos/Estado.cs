using System.Runtime.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// Estado.
/// </summary>
[SwaggerSchema (Description = "Estado.")]
public enum Estado
{
	/// <summary>
	/// Quiere decir que la solicitud es inactiva y no puede ser usada.
	/// </summary>
	[EnumMember (Value = "Inactiva")]
	Inactiva,

	/// <summary>
	/// Quiere decir que la solicitud ha sido consumida.
	/// </summary>
	[EnumMember (Value = "Consumida")]
	Consumida,

	/// <summary>
	/// Quiere decir que la solicitud ha sido rechazada.
	/// </summary>
	[EnumMember (Value = "Rechazada")]
	Rechazada,

	/// <summary>
	/// Quiere decir que la solicitud ha sido revocada.
	/// </summary>
	[EnumMember (Value = "Revocada")]
	Revocada,

	/// <summary>
	/// Quiere decir que la solicitud es válida.
	/// </summary>
	[EnumMember (Value = "Valida")]
	Valida
}
