// Sustituto de Dalrazo.Configuraciones.ConfiguracionesOdata (paquete del marco Dalrazo): OData
// sobre Microsoft.AspNetCore.OData con una ruta cuyo modelo es OpcionesModeloEdm.Modelo.
using Dalrazo.OData.Configuraciones;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Dalrazo.Configuraciones;

public static class ConfiguracionesOdata
{
	/// <summary>
	/// Registra servicios en el contenedor de la ruta OData.
	/// </summary>
	public static IHostApplicationBuilder ConfiguraServiciosOData(this IHostApplicationBuilder p_builder,
		Action<IServiceCollection> p_configuraServicios)
	{
		p_builder.Services.Configure<OpcionesServiciosOData>(o => o.Servicios.Add(p_configuraServicios));
		return p_builder;
	}

	/// <summary>
	/// Activa OData en los controladores: una ruta sin prefijo (las plantillas de las acciones ya lo
	/// llevan) con el modelo de <see cref="OpcionesModeloEdm"/> y los servicios de
	/// <see cref="ConfiguraServiciosOData"/>.
	/// </summary>
	public static IHostApplicationBuilder ConfiguraOData(this IHostApplicationBuilder p_builder)
	{
		p_builder.Services.AddHttpContextAccessor();
		p_builder.Services.AddControllers().AddOData();
		p_builder.Services.AddOptions<OpcionesModeloEdm>()
			.Configure<IOptions<OpcionesODataConventionModel>>((o, convencion) => o.Modelo ??= convencion.Value.Builder.GetEdmModel());
		p_builder.Services.AddOptions<ODataOptions>()
			.Configure<IOptions<OpcionesModeloEdm>, IOptions<OpcionesServiciosOData>, IHttpContextAccessor>((o, modelo, servicios, accesor) =>
			{
				o.EnableQueryFeatures(100);
				o.AddRouteComponents(string.Empty, modelo.Value.Modelo!, s =>
				{
					// El contenedor de la ruta es aparte: le llega la petición en curso por el accesor.
					s.AddSingleton(accesor);
					foreach (var configura in servicios.Value.Servicios)
					{
						configura(s);
					}
				});
			});
		return p_builder;
	}
}
