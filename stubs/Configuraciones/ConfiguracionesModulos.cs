// Sustituto del registro de Dalrazo.Eventos, Dalrazo.Bd y Dalrazo.Inyecciones (paquetes del marco
// Dalrazo): el broker de eventos internos, la unidad de trabajo y el ejecutor de los procesos de
// arranque.
using Dalrazo.Bd.Servicios;
using Dalrazo.Eventos;
using Dalrazo.Inyecciones.Servicios;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalrazo.Configuraciones;

public static class ConfiguracionesEventos
{
	public static IHostApplicationBuilder ConfiguraEventos(this IHostApplicationBuilder p_builder)
	{
		p_builder.Services.AddSingleton<IBrokerEventosInternos, BrokerEventosInternos>();
		return p_builder;
	}
}

public static class ConfiguracionesBd
{
	public static IHostApplicationBuilder ConfiguraUnidadDeTrabajo<TContext>(this IHostApplicationBuilder p_builder) where TContext : DbContext
	{
		p_builder.Services.AddScoped<IUnidadDeTrabajo, UnidadDeTrabajoEF<TContext>>();
		return p_builder;
	}
}

public static class ConfiguracionesInyecciones
{
	public static IHostApplicationBuilder ConfiguraProcesosDeArranque(this IHostApplicationBuilder p_builder)
	{
		p_builder.Services.AddHostedService<EjecutorProcesosDeArranque>();
		return p_builder;
	}
}
