// Sustituto de Dalrazo.Configuraciones.ConfiguracionesMvc y ConfiguracionesAutoMapper (paquete del
// marco Dalrazo): los logs, la respuesta HTTP de las excepciones por capa y los perfiles de AutoMapper.
using AutoMapper;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Servicios.Logs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalrazo.Configuraciones;

public static class ConfiguracionesMvc
{
	/// <summary>
	/// Opciones de redirección a HTTPS.
	/// </summary>
	public class OpcionesRedireccionHttps
	{
		/// <summary>
		/// Si es true se aceptan peticiones por HTTP sin cifrar.
		/// </summary>
		public bool PermitirHttp { get; set; }
	}

	/// <summary>
	/// Registra los logs, las opciones de HTTPS (sección RedireccionHttps) y el filtro que responde
	/// a las excepciones por capa.
	/// </summary>
	public static IHostApplicationBuilder ConfiguraMvc(this IHostApplicationBuilder p_builder)
	{
		p_builder.Services.AddSingleton<IServicioLogs, ServicioLogs>();
		p_builder.Services.Configure<OpcionesRedireccionHttps>(p_builder.Configuration.GetSection("RedireccionHttps"));
		// Los parámetros de acción no anulables no se vuelven obligatorios por serlo.
		p_builder.Services.AddControllers(o =>
		{
			o.Filters.Add<FiltroExcepciones>();
			o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
		});
		return p_builder;
	}

	/// <summary>
	/// Responde a la excepción según la que la causó, buscando en sus internas: modelo no válido 400
	/// con sus errores, no existe 404, ya existe 409, autorización 403; el resto 500.
	/// </summary>
	public class FiltroExcepciones : IExceptionFilter
	{
		public void OnException(ExceptionContext p_contexto)
		{
			for (var e = p_contexto.Exception; e != null; e = e.InnerException)
			{
				IActionResult? resultado = e switch
				{
					ExcepcionModeloNoValido noValido => new BadRequestObjectResult(new ValidationProblemDetails(noValido.Errores)),
					ExcepcionModeloNoExiste => new NotFoundResult(),
					ExcepcionModeloYaExiste => new ConflictResult(),
					ExcepcionDeAutorizacion => new ObjectResult(new ProblemDetails { Status = StatusCodes.Status403Forbidden, Title = e.Message })
					{
						StatusCode = StatusCodes.Status403Forbidden
					},
					_ => null
				};
				if (resultado != null)
				{
					p_contexto.Result = resultado;
					p_contexto.ExceptionHandled = true;
					return;
				}
			}
		}
	}
}

public static class ConfiguracionesAutoMapper
{
	/// <summary>
	/// Añade los perfiles a la configuración de AutoMapper (las llamadas se suman).
	/// </summary>
	public static IServiceCollection ConfiguraPerfilesAutoMapper(this IServiceCollection p_servicios, IEnumerable<Profile> p_perfiles)
	{
		var perfiles = p_perfiles.ToList();
		p_servicios.AddAutoMapper(c => c.AddProfiles(perfiles));
		return p_servicios;
	}
}
