using System.Runtime.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// DTO-side application kinds, exposed in Swagger. They are kept case-for-case and in the same
/// order as ApplicationType.
/// </summary>
[SwaggerSchema (Description = "Tipo de aplicación cliente.")]
public enum TipoAplicacion
{
	/// <summary>
	/// Software principal del usuario. Otras aplicaciones mandan a llamar a esta y el usuario inicia sesión hacia aquí.
	/// </summary>
	[EnumMember (Value = "FrontPrincipal")]
	FrontPrincipal,

	/// <summary>
	/// Front autónomo que no tiene relación con otros software.
	/// </summary>
	[EnumMember (Value = "Autonoma")]
	Autonoma,

	/// <summary>
	/// Aplicación que no tiene suficiente independencia. Por ejemplo: sistema de recibos que requiere registrarse en otra aplicación.
	/// </summary>
	[EnumMember (Value = "NoAutonoma")]
	NoAutonoma,

	/// <summary>
	/// Aplicación autónoma y propia.
	/// </summary>
	[EnumMember (Value = "AutonomaPropia")]
	AutonomaPropia,

	/// <summary>
	/// Aplicación propia, pero no autónoma.
	/// </summary>
	[EnumMember (Value = "NoAutonomaPropia")]
	NoAutonomaPropia
}
