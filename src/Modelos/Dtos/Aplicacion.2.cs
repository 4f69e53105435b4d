/*
 * API form of a client application, carrying the domain Application's members under Spanish names
 * but leaving out its sessions. The Swagger schema marks Id and SecretoCliente read-only, so they
 * are documented as output only, and the required members must be set whenever an instance is
 * built in code.
 */
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

public class Aplicacion
{
    [SwaggerSchema(ReadOnly = true)] public string? Id { get; set; }

    public required ApplicationType TipoAplicacion { get; set; }

    public required string IdCliente { get; set; }

    [SwaggerSchema(ReadOnly = true)] public string? SecretoCliente { get; set; }

    public required ClientType TipoCliente { get; set; }

    public required ConsentType TipoConsentimiento { get; set; }

    public required string Nombre { get; set; }

    public StringLocalizado[]? Nombres { get; set; }

    public required string[] Permisos { get; set; }

    public string? Imagen { get; set; }

    public string[]? UrisRedireccionAutorizacion { get; set; }

    public string[]? UrisRedirecionLogout { get; set; }

    public string[]? UrisLogoutSecundario { get; set; }

    public bool? RequiereSesionEnLogoutSecundario { get; set; }
}
