using System.Runtime.Serialization;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Domain-side application kinds. TipoAplicacion in the DTOs lists five cases in the same order, so
/// add any new case to both enums.
/// </summary>
public enum ApplicationType
{
	/// <summary>
	/// Software principal del usuario. Otras aplicaciones mandan a llamar a esta y el usuario inicia sesión hacia aquí.
	/// </summary>
	[EnumMember (Value = "MainFront")]
	MainFront,

	/// <summary>
	/// Front autónomo que no tiene relación con otros software de Dalrazo. Por ejemplo: sistema de reservaciones.
	/// </summary>
	[EnumMember (Value = "Autonomous")]
	Autonomous,

	/// <summary>
	/// Aplicación a la que le falta independencia. Por ejemplo: sistema de recibos que requiere registrarse en otra aplicación.
	/// </summary>
	[EnumMember (Value = "NonAutonomous")]
	NonAutonomous,

	/// <summary>
	/// Aplicación autónoma, pero de Dalrazo. Por ejemplo: un panel de control de una aplicación autónoma no Dalrazo.
	/// </summary>
	[EnumMember (Value = "OwnedAutonomous")]
	OwnedAutonomous,

	/// <summary>
	/// Aplicación propia de Dalrazo, pero no autónoma.
	/// </summary>
	[EnumMember (Value = "OwnedNonAutonomous")]
	OwnedNonAutonomous
}
