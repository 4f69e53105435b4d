/*
 * Turns off OpenID endpoints that the endpoint options mark as disabled. It claims the OpenId,
 * Aplicaciones, Autorizaciones and Sesiones controllers. For the OpenId controller it checks one
 * flag per action, and for the management controllers one flag covers the whole controller. A
 * disabled action loses its selectors, is hidden from API exploration and returns true, so
 * conventions with a higher Order skip it. Every other action returns false and goes on to the
 * later conventions.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.Extensions.Options;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Controladores;
using Dalrazo.OpenId.OpenIddict.Extensions;

using OpenIdEndpointOptions = Dalrazo.OpenId.OpenIddict.Extensions.OpenIdExtensions.OpenIdEndpointOptions;

namespace Dalrazo.OpenId.Convenciones;

/// <summary>
/// las acciones de el controlador de identidad
/// </summary>
public class ConvencionActivacionOpenId<TUser, TUsuario> : IODataControllerActionConvention where TUser : User<TUser>, new() where TUsuario : Dalrazo.Identity.Modelos.Dtos.Usuario<TUsuario>
{
	/// <summary>
	/// Options are read once in the constructor, since IOptions caches its Value, so later changes
	/// are not seen here.
	/// </summary>
	private readonly OpenIdEndpointOptions opciones;


	/// <summary>
	/// El constructor de la convención.
	/// </summary>
	/// <param name="opciones"></param>
	public ConvencionActivacionOpenId(IOptions<OpenIdEndpointOptions> opciones)
	{
		this.opciones = opciones.Value;
	}

	/// <summary>
	/// Este numero debe ser menor a la del uso de los <see cref="Dalrazo.OData.Convenciones.ConvencionActivacionControladores{T}"/>,<see cref="Seguridad.Convenciones.ConvencionActivacionSeg{T, Usuario}"/> y <see cref="Identidad.Convenciones.ConvencionActivacionIdentidad{TUser, TUsuario}"/> ya que estas incluyen el <see cref="IODataRoutingAttribute"/>
	/// </summary>
	public int Order => -20000;

	/// <summary>
	/// IsAssignableTo also matches subclasses, so a derived OpenId or management controller is
	/// handled too.
	/// </summary>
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
		if (controlador.IsAssignableTo(typeof(OpenIdController<TUser>)))
		{
			// Each check pairs one action name with its own flag. An action whose flag is off
			// falls through to the controller-level checks below and then returns false.
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.Authorize) && opciones.DisableAuthorize)
			{
				context.Action.ApiExplorer.IsVisible = false;
				// With no selectors the action gets no route and no endpoint. Hiding it from
				// ApiExplorer keeps it out of generated API descriptions.
				context.Action.Selectors.Clear();

				// True claims the action, so conventions with a higher Order never add routes for
				// it.
				return true;
			}
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.BackchannelLogout) && opciones.DisableBackchannelLogout)
			{
				context.Action.ApiExplorer.IsVisible = false;
				context.Action.Selectors.Clear();

				return true;
			}
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.Logout) && opciones.DisableLogout)
			{
				context.Action.ApiExplorer.IsVisible = false;
				context.Action.Selectors.Clear();

				return true;
			}
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.OAuthLogin) && opciones.DisableOauthLogin)
			{
				context.Action.ApiExplorer.IsVisible = false;
				context.Action.Selectors.Clear();

				return true;
			}
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.Providers) && opciones.DisableProviders)
			{
				context.Action.ApiExplorer.IsVisible = false;
				context.Action.Selectors.Clear();

				return true;
			}
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.OAuthLoginCallback) && opciones.DisableOauthLoginCallback)
			{
				context.Action.ApiExplorer.IsVisible = false;
				context.Action.Selectors.Clear();

				return true;
			}
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.Token) && opciones.DisableToken)
			{
				context.Action.ApiExplorer.IsVisible = false;
				context.Action.Selectors.Clear();

				return true;
			}
			if (context.Action.ActionName == nameof(OpenIdController<TUser>.UserInfo) && opciones.DisableUserInfo)
			{
				context.Action.ApiExplorer.IsVisible = false;
				context.Action.Selectors.Clear();

				return true;
			}
		}

		// Management controllers are turned off as a whole. For example, with
		// DisableSessionManagement set, every action of a Sesiones controller is removed, whatever
		// its name.
		if (controlador.IsAssignableTo(typeof(AplicacionesController<TUsuario>)) && opciones.DisableApplicationManagement)
		{
			context.Action.ApiExplorer.IsVisible = false;
			context.Action.Selectors.Clear();

			return true;
		}
		if (controlador.IsAssignableTo(typeof(AutorizacionesController<TUsuario>)) && opciones.DisableAuthorizationManagement)
		{
			context.Action.ApiExplorer.IsVisible = false;
			context.Action.Selectors.Clear();

			return true;
		}
		if (controlador.IsAssignableTo(typeof(SesionesController<TUsuario>)) && opciones.DisableSessionManagement)
		{
			context.Action.ApiExplorer.IsVisible = false;
			context.Action.Selectors.Clear();

			return true;
		}

		// False leaves the action unchanged so the next convention in Order can route it.
		return false;
	}
}
