/*
 * Rewrites the route templates of the OpenID and management controllers so that their "oidc/"
 * segment becomes the configured prefix, and tags each route for API grouping. Its Order of -10000
 * runs after the activation convention's -20000, so when both are registered, actions claimed
 * there never reach it. After adjusting the templates and tags, it passes each action to an inner
 * AttributeRoutingConvention, which builds the OData routes from the rewritten templates.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.AspNetCore.OData.Routing.Parser;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Controladores;
using Dalrazo.OpenId.OpenIddict.Extensions;

using OpenIdEndpointOptions = Dalrazo.OpenId.OpenIddict.Extensions.OpenIdExtensions.OpenIdEndpointOptions;

namespace Dalrazo.OpenId.Convenciones;

/// <summary>
/// las acciones de el controlador de identidad
/// </summary>
public class ConvencionPrefijoOpenId<TUser, TUsuario> : IODataControllerActionConvention where TUser : User<TUser>, new() where TUsuario : Dalrazo.Identity.Modelos.Dtos.Usuario<TUsuario>
{
	private readonly OpenIdEndpointOptions opciones;
	/// <summary>
	/// Inner convention that this class delegates to, so that attribute routes are still built
	/// after the templates are edited.
	/// </summary>
	private readonly AttributeRoutingConvention baseConvention;

	/// <summary>
	/// El constructor de la convención.
	/// </summary>
	/// <param name="opciones"></param>
	/// <param name="logger"></param>
	/// <param name="parser"></param>
	public ConvencionPrefijoOpenId(IOptions<OpenIdEndpointOptions> opciones, ILogger<AttributeRoutingConvention> logger, IODataPathTemplateParser parser)
	{
		this.baseConvention = new AttributeRoutingConvention(logger, parser);
		this.opciones = opciones.Value;
	}

	/// <summary>
	/// Este numero debe ser menor a la del uso de los <see cref="Dalrazo.OData.CtxConvenciones.ConvencionActivacionControladores{T}"/>,<see cref="Dalrazo.OData.Seguridad.Convenciones.ConvencionActivacionSeg{T, Usuario}"/> y <see cref="Dalrazo.OData.Identidad.Convenciones.ConvencionActivacionIdentidad{TUser, TUsuario}"/> ya que estas incluyen el <see cref="IODataRoutingAttribute"/>
	/// </summary>
	public int Order => -10000;

	public bool AppliesToController(ODataControllerActionContext context)
	{
		var controlador = context.Controller.ControllerType.AsType();

		if (controlador.IsAssignableTo(typeof(OpenIdController<TUser>))) return true;

		if (controlador.IsAssignableTo(typeof(AplicacionesController<TUsuario>))) return true;

		if (controlador.IsAssignableTo(typeof(AutorizacionesController<TUsuario>))) return true;

		if (controlador.IsAssignableTo(typeof(SesionesController<TUsuario>))) return true;

		return false;
	}

	public bool AppliesToAction(ODataControllerActionContext context)
	{
		var controlador = context.Controller.ControllerType.AsType();
		if (controlador.IsAssignableTo(typeof(OpenIdController<TUser>)) ||
			controlador.IsAssignableTo(typeof(AplicacionesController<TUsuario>)) ||
			controlador.IsAssignableTo(typeof(AutorizacionesController<TUsuario>)) ||
			controlador.IsAssignableTo(typeof(SesionesController<TUsuario>)))
		{
			foreach (var selector in context.Action.Selectors)
			{
				if (selector.AttributeRouteModel is not null)
				{
					// Example: with Prefix "auth", "oidc/token" becomes "auth/token", and with no
					// prefix it becomes "token". Every "oidc/" in the template is replaced, and a
					// null template stays null.
					selector.AttributeRouteModel.Template = selector.AttributeRouteModel.Template?.Replace("oidc/", opciones.Prefix == null ? "" : opciones.Prefix + "/");
					if (controlador.IsAssignableTo(typeof(OpenIdController<TUser>)))
					{
						// Each controller family gets its own tag from the options. A missing tag
						// is added as an empty string, not skipped.
						selector.EndpointMetadata.Add(new TagsAttribute(opciones.Tag ?? string.Empty));
					}
					if (controlador.IsAssignableTo(typeof(AplicacionesController<TUsuario>)))
					{
						selector.EndpointMetadata.Add(new TagsAttribute(opciones.ApplicationsTag ?? string.Empty));
					}
					if (controlador.IsAssignableTo(typeof(AutorizacionesController<TUsuario>)))
					{
						selector.EndpointMetadata.Add(new TagsAttribute(opciones.AuthorizationsTag ?? string.Empty));
					}
					if (controlador.IsAssignableTo(typeof(SesionesController<TUsuario>)))
					{
						selector.EndpointMetadata.Add(new TagsAttribute(opciones.SessionsTag ?? string.Empty));
					}
				}
			}
		}

		// Runs for every action, matched or not, so the base convention sees the rewritten
		// template. Its result decides whether later conventions run.
		return baseConvention.AppliesToAction(context);
	}
}
