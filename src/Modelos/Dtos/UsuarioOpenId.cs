using Dalrazo.Identity.Modelos.Dtos;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// Usuario.
/// </summary>
[SwaggerSchema(Description = "Usuario.")]
public class UsuarioOpenId<TUsuario> : Usuario<TUsuario> where TUsuario : UsuarioOpenId<TUsuario>
{
    /// <summary>
    /// Aplicación cliente asociada al usuario.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Aplicación cliente asociada al usuario.")]
    public Aplicacion<TUsuario>? Aplicacion { get; set; }

    /// <summary>
    /// Sesiones del usuario.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Sesiones del usuario.")]
    public ICollection<Sesion<TUsuario>>? Sesiones { get; set; }

    /// <summary>
    /// Autorizaciones del usuario.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Autorizaciones del usuario.")]
    public ICollection<Autorizacion<TUsuario>>? Autorizaciones { get; set; }
}
