// Sustituto de Dalrazo.Configuraciones.ConfiguracionesContextoBd (paquete del marco Dalrazo):
// solo las opciones del contexto de base de datos que usa el módulo OpenId.
namespace Dalrazo.Configuraciones;

public static class ConfiguracionesContextoBd
{
	/// <summary>
	/// Opciones del contexto de base de datos.
	/// </summary>
	public class OpcionesContextoBd
	{
		/// <summary>
		/// Motor de base de datos; decide los tipos de columna de las configuraciones de EF.
		/// </summary>
		public enum TipoBd
		{
			PostgreSql
		}
	}
}
