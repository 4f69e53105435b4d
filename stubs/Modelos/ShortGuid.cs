// Sustituto de Dalrazo.Modelos.ShortGuid (paquete del marco Dalrazo).
namespace Dalrazo.Modelos;

/// <summary>
/// Identificador corto: un Guid nuevo en base64 apta para URL (22 caracteres).
/// </summary>
public static class ShortGuid
{
	public static string New()
	{
		return Convert.ToBase64String(Guid.NewGuid().ToByteArray())
			.TrimEnd('=').Replace('+', '-').Replace('/', '_');
	}
}
