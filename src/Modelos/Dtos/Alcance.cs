/*
 * API form of a scope, filled from Scope by AlcanceProfile; the Swagger schema marks Id read-only,
 * so clients see it as output only.
 */
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Modelos.Dtos;

public class Alcance
{
    [SwaggerSchema(ReadOnly = true)] public string? Id { get; set; }

    public required string Codigo { get; set; }

    public string?[] Recursos { get; set; }

    public string? Descripcion { get; set; }

    public StringLocalizado[]? Descripciones { get; set; }

    public string? Nombre { get; set; }

    public StringLocalizado[]? Nombres { get; set; }
}
