// Sustituto de Dalrazo.Identity.Modelos.Dtos (paquete del marco Dalrazo): los DTOs de identidad que
// el modelo OpenId expone.
namespace Dalrazo.Identity.Modelos.Dtos;

/// <summary>
/// Usuario.
/// </summary>
public class Usuario<TUsuario> where TUsuario : Usuario<TUsuario>
{
	public string Id { get; set; } = null!;

	public string? NombreUsuario { get; set; }

	public string? Email { get; set; }
}

/// <summary>
/// Alcance: agrupa los permisos que concede.
/// </summary>
public class Alcance<TUsuario> where TUsuario : Usuario<TUsuario>
{
	public string Id { get; set; } = null!;

	/// <summary>
	/// Tipo de entidad a la que se limita el alcance; null si no se limita.
	/// </summary>
	public string? TipoEntidad { get; set; }

	public bool Heredable { get; set; }

	public string? Nombre { get; set; }

	public string? Descripcion { get; set; }

	public List<string> Permisos { get; set; } = [];
}
