using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Modelos;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// Aplicación cliente.
/// </summary>
[SwaggerSchema(Description = "Aplicación cliente.")]
public class Aplicacion<TUsuario> where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Identificador de aplicación cliente.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador de aplicación cliente.")]
    public string? Id { get; set; }
    
    /// <summary>
    /// Tipo de aplicación cliente.
    /// </summary>
    [SwaggerSchema(Description = "Tipo de aplicación cliente.")]
    public required TipoAplicacion TipoAplicacion { get; set; }

    /// <summary>
    /// Identificador de cliente.
    /// </summary>
    [SwaggerSchema(Description = "Identificador de cliente.")]
    public required string IdCliente { get; set; }

    /// <summary>
    /// Secreto de cliente.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Secreto de cliente.")]
    public string? SecretoCliente { get; set; }

    /// <summary>
    /// Tipo de cliente.
    /// </summary>
    [SwaggerSchema(Description = "Tipo de cliente.")]
    public required TipoCliente TipoCliente { get; set; }

    /// <summary>
    /// Nombre de aplicación cliente.
    /// </summary>
    [SwaggerSchema(Description = "Nombre de aplicación cliente.")]
    public required string Nombre { get; set; }

    /// <summary>
    /// Imagen de aplicación cliente.
    /// </summary>
    [SwaggerSchema(Description = "Imagen de aplicación cliente.")]
    public string? Imagen { get; set; }

    /// <summary>
    /// Uris de redirección en autorización.
    /// </summary>
    [SwaggerSchema(Description = "Uris de redirección en autorización.")]
    public string[] UrisRedireccionAutorizacion { get; set; }

    /// <summary>
    /// Uris de redirección en cierre de sesión.
    /// </summary>
    [SwaggerSchema(Description = "Uris de redirección en cierre de sesión.")]
    public string[] UrisRedireccionLogout { get; set; }

    /// <summary>
    /// Uris de cierre de sesión en segundo plano.
    /// </summary>
    [SwaggerSchema(Description = "Uris de cierre de sesión en segundo plano.")]
    public string[] UrisLogoutSecundario { get; set; }

    /// <summary>
    /// Indica si se necesita indicar la sesión en el cierre de sesión en segundo plano.
    /// </summary>
    [SwaggerSchema(Description = "Indica si se necesita indicar la sesión en el cierre de sesión en segundo plano.")]
    public bool RequiereSesionEnLogoutSecundario { get; set; }

    /// <summary>
    /// Identificador del usuario asociado a la aplicación cliente.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario asociado a la aplicación cliente.")]
    public string? IdUsuario { get; set; }

    /// <summary>
    /// Usuario asociado a la aplicación cliente.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Usuario asociado a la aplicación cliente.")]
    public TUsuario? Usuario { get; set; }

    /// <summary>
    /// Sesiones asociadas a la aplicación cliente.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Sesiones asociadas a la aplicación cliente.")]
    public Sesion<TUsuario>[]? Sesiones { get; set; }

    /// <summary>
    /// Autorizaciones asociadas a la aplicación cliente.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Autorizaciones asociadas a la aplicación cliente.")]
    public Autorizacion<TUsuario>[]? Autorizaciones { get; set; }
}
