using Dalrazo.OpenId.Modelos.Dtos;

namespace Dalrazo.OpenId.Ejemplo;

/// <summary>
/// Usuario del anfitrión tal como lo expone la API.
/// </summary>
public class AppUsuario : UsuarioOpenId<AppUsuario>
{
}
