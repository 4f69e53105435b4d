using Dalrazo.Identity.Modelos.Dtos;
using Swashbuckle.AspNetCore.Annotations;
using System;

namespace Dalrazo.OpenId.Modelos.Dtos;

/// <summary>
/// Autorización de aplicación cliente.
/// </summary>
[SwaggerSchema(Description = "Autorización de aplicación cliente.")]
public class Autorizacion<TUsuario> where TUsuario : Usuario<TUsuario>
{

    /// <summary>
    /// Identificador de la autorización.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador de la autorización.")]
    public required string Id { get; set; }

    /// <summary>
    /// Identificador del usuario asociado a la autorización.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario asociado a la autorización.")]
    public required string IdUsuario { get; set; }

    /// <summary>
    /// Usuario asociado a la autorización.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Usuario asociado a la autorización.")]
    public TUsuario? Usuario { get; set; }

    /// <summary>
    /// Identificador de la aplicación cliente asociada a la autorización.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Identificador de la aplicación cliente asociada a la autorización.")]
    public required string AplicacionId { get; set; }

    /// <summary>
    /// Aplicación cliente asociada a la autorización.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Aplicación cliente asociada a la autorización.")]
    public Aplicacion<TUsuario>? Aplicacion { get; set; }

    /// <summary>
    /// Alcances autorizados.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Alcances autorizados.")]
    public required Alcance<TUsuario>[] Alcances { get; set; }

    /// <summary>
    /// Fecha de creación de la autorización.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Fecha de creación de la autorización.")]
    public required DateTimeOffset FechaCreacion { get; set; }

    /// <summary>
    /// Estado de la autorización.
    /// </summary>
    [SwaggerSchema(ReadOnly = true, Description = "Estado de la autorización.")]
    public required Estado Estado { get; set; }
}
