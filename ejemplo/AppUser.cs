using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Ejemplo;

/// <summary>
/// Usuario del anfitrión: el usuario de identidad con las navegaciones de OpenId.
/// </summary>
public class AppUser : OpenIdUser<AppUser>
{
}
