/*
 * Closes four generic controllers over the host's concrete types and adds them to MVC's controller
 * list. OpenIdController is closed over TUser, and the application, authorization and session
 * controllers are closed over TUsuario.
 */
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OpenId.Controladores;
using System.Reflection;

namespace Dalrazo.OpenId.Configuraciones;

/// <summary>
/// Proveedor de controladores del módulo OpenId.
/// </summary>
/// <typeparam name="TUser">Tipo de usuario base.</typeparam>
/// <typeparam name="TUsuario">Tipo de dto de usuario.</typeparam>
public class OpenIdControllerFeatureProvider<TUser, TUsuario> : IApplicationFeatureProvider<ControllerFeature>
    where TUser : User<TUser>, new()
    where TUsuario : Usuario<TUsuario>
{
    public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
    {
        // MVC's default discovery skips open generic types, so each controller is closed here with
        // MakeGenericType. That call throws ArgumentException if a type argument does not meet a
        // controller's own constraints.
        feature.Controllers.Add(typeof(OpenIdController<>).MakeGenericType(typeof(TUser)).GetTypeInfo());
        feature.Controllers.Add(typeof(AplicacionesController<>).MakeGenericType(typeof(TUsuario)).GetTypeInfo());
        feature.Controllers.Add(typeof(AutorizacionesController<>).MakeGenericType(typeof(TUsuario)).GetTypeInfo());
        feature.Controllers.Add(typeof(SesionesController<>).MakeGenericType(typeof(TUsuario)).GetTypeInfo());
    }
}
