using Dalrazo.Identity.Modelos.Dominio;
using System.Collections.Generic;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// The self-referencing type parameter makes navigations return the concrete user type. Each user
/// has one Application but many sessions and authorizations.
/// </summary>
public class OpenIdUser<TUser> : User<TUser> where TUser : OpenIdUser<TUser>
{
    /// <summary>
    /// Aplicación cliente asociada al usuario.
    /// </summary>
    public virtual Application<TUser>? Application { get; set; }

    /// <summary>
    /// Sesiones del usuario.
    /// </summary>
    public virtual ICollection<Session<TUser>>? Sessions { get; set; }

    /// <summary>
    /// Autorizaciones del usuario.
    /// </summary>
    public virtual ICollection<Authorization<TUser>>? Authorizations { get; set; }
}
