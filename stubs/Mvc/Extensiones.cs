// Sustituto de Dalrazo.Mvc.Extensiones (paquete del marco Dalrazo): la ejecución con tratamiento de
// excepciones de servicios y casos de uso, y la validación del modelo de los controladores.
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Dalrazo.Mvc.Extensiones;

public static class ExtensionesServicios
{
	/// <summary>
	/// Ejecuta p_delegado; si falla, lanza lo que p_tratarExcepcion haga de la excepción.
	/// </summary>
	public static T TryCatch<T>(this ILoggable p_loggable, Func<T> delegado, Func<Exception, Exception> p_tratarExcepcion)
	{
		try
		{
			return delegado();
		}
		catch (Exception e)
		{
			throw p_tratarExcepcion(e);
		}
	}

	public static async Task<T> TryCatchAsync<T>(this ILoggable p_loggable, Func<Task<T>> delegado, Func<Exception, Exception> p_tratarExcepcion)
	{
		try
		{
			return await delegado();
		}
		catch (Exception e)
		{
			throw p_tratarExcepcion(e);
		}
	}

	public static async Task TryCatchAsync(this ILoggable p_loggable, Func<Task> delegado, Func<Exception, Exception> p_tratarExcepcion)
	{
		try
		{
			await delegado();
		}
		catch (Exception e)
		{
			throw p_tratarExcepcion(e);
		}
	}

	public static Exception CreaYRegistraExcepcionDeValidacion<T>(this T p_loggable, Exception p_excepcion) where T : ILoggable
		=> Registra(p_loggable, LogLevel.Warning, new ExcepcionDeValidacion(p_excepcion));

	public static Exception CreaYRegistraExcepcionDeServicio<T>(this T p_loggable, Exception p_excepcion) where T : ILoggable
		=> Registra(p_loggable, LogLevel.Error, new ExcepcionDeServicio(p_excepcion));

	public static Exception CreaYRegistraExcepcionDeDependencia<T>(this T p_loggable, Exception p_excepcion) where T : ILoggable
		=> Registra(p_loggable, LogLevel.Error, new ExcepcionDeDependencia(p_excepcion));

	/// <summary>
	/// Nombres de versiones anteriores de los tres métodos de arriba.
	/// </summary>
	public static Exception CrearYRegistraExcepcionDeValidacion<T>(this T p_loggable, Exception p_excepcion) where T : ILoggable
		=> p_loggable.CreaYRegistraExcepcionDeValidacion(p_excepcion);

	public static Exception CrearYRegistraExcepcionDeServicio<T>(this T p_loggable, Exception p_excepcion) where T : ILoggable
		=> p_loggable.CreaYRegistraExcepcionDeServicio(p_excepcion);

	public static Exception CrearYRegistraExcepcionDeDependencia<T>(this T p_loggable, Exception p_excepcion) where T : ILoggable
		=> p_loggable.CreaYRegistraExcepcionDeDependencia(p_excepcion);

	public static Exception CrearYRegistraExcepcionDeServicioCritico<T>(this T p_loggable, Exception p_excepcion) where T : ILoggable
		=> Registra(p_loggable, LogLevel.Critical, new ExcepcionDeServicio(p_excepcion));

	public static void RegistraInformacion<T>(this T p_loggable, string p_mensaje) where T : ILoggable
		=> p_loggable.Logs.Registra(LogLevel.Information, typeof(T).FullName ?? typeof(T).Name, p_mensaje);

	private static Exception Registra<T>(T p_loggable, LogLevel p_nivel, Exception p_excepcion) where T : ILoggable
	{
		p_loggable.Logs.Registra(p_nivel, typeof(T).FullName ?? typeof(T).Name, p_excepcion.Message, p_excepcion);
		return p_excepcion;
	}
}

public static class ExtensionesControladores
{
	/// <summary>
	/// Lanza <see cref="ExcepcionModeloNoValido"/> con los errores del ModelState si no es válido.
	/// </summary>
	public static void ValidaModelState(this ControllerBase p_controlador)
	{
		if (!p_controlador.ModelState.IsValid)
		{
			throw new ExcepcionModeloNoValido(p_controlador.ModelState);
		}
	}
}
