// Sustituto de Dalrazo.Mvc.Servicios (paquete del marco Dalrazo): el registro de logs y las
// clases que lo exponen.
using Microsoft.Extensions.Logging;

namespace Dalrazo.Mvc.Servicios.Logs
{
	/// <summary>
	/// Registro de logs de la aplicación.
	/// </summary>
	public interface IServicioLogs
	{
		void Registra(LogLevel p_nivel, string p_categoria, string p_mensaje, Exception? p_excepcion = null);
	}

	/// <summary>
	/// Registro de logs sobre el <see cref="ILoggerFactory"/> del anfitrión.
	/// </summary>
	public class ServicioLogs(ILoggerFactory p_loggers) : IServicioLogs
	{
		public void Registra(LogLevel p_nivel, string p_categoria, string p_mensaje, Exception? p_excepcion = null)
		{
			p_loggers.CreateLogger(p_categoria).Log(p_nivel, p_excepcion, "{Mensaje}", p_mensaje);
		}
	}
}

namespace Dalrazo.Mvc.Servicios
{
	/// <summary>
	/// Una clase que registra sus fallos en <see cref="Logs.IServicioLogs"/>.
	/// </summary>
	public interface ILoggable
	{
		Logs.IServicioLogs Logs { get; }
	}
}
