// Sustituto de Dalrazo.OData (paquete del marco Dalrazo): el modelo EDM construido por
// convención, las convenciones de enrutado y el atributo que limita las opciones de consulta.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Query.Validator;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;

namespace Dalrazo.OData.Configuraciones
{
	/// <summary>
	/// El constructor por convención del modelo EDM, al que cada módulo añade sus tipos.
	/// </summary>
	public class OpcionesODataConventionModel
	{
		public ODataConventionModelBuilder Builder { get; } = new();
	}

	/// <summary>
	/// El modelo EDM de la ruta OData: se construye de <see cref="OpcionesODataConventionModel"/>
	/// y los módulos lo amplían en su PostConfigure.
	/// </summary>
	public class OpcionesModeloEdm
	{
		public IEdmModel? Modelo { get; set; }
	}

	/// <summary>
	/// Servicios de la ruta OData (su contenedor propio).
	/// </summary>
	public class OpcionesServiciosOData
	{
		public List<Action<IServiceCollection>> Servicios { get; } = [];
	}

	/// <summary>
	/// Añade la convención <typeparamref name="TConvencion"/> a las de OData.
	/// </summary>
	public class ConfiguradorODataOptionsConvention<TConvencion>(TConvencion p_convencion) : IConfigureOptions<ODataOptions>
		where TConvencion : IODataControllerActionConvention
	{
		public void Configure(ODataOptions p_opciones) => p_opciones.Conventions.Add(p_convencion);
	}
}

namespace Dalrazo.OData.Atributos
{
	/// <summary>
	/// Limita las opciones de consulta OData que admite la acción a <see cref="Permitidos"/>
	/// (todas las admitidas si no se indica); otra opción responde 400.
	/// </summary>
	public class FiltrosODataAttribute : ActionFilterAttribute
	{
		public AllowedQueryOptions Permitidos { get; set; } = AllowedQueryOptions.Supported;

		public override void OnActionExecuting(ActionExecutingContext p_contexto)
		{
			foreach (var opciones in p_contexto.ActionArguments.Values.OfType<ODataQueryOptions>())
			{
				try
				{
					opciones.Validate(new ODataValidationSettings { AllowedQueryOptions = Permitidos, MaxExpansionDepth = 4 });
				}
				catch (Microsoft.OData.ODataException e)
				{
					p_contexto.Result = new BadRequestObjectResult(e.Message);
				}
			}
		}
	}
}
