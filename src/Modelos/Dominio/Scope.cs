/*
 * Domain model of a scope: a required name, its resources, and plain and per-culture descriptions
 * and display names.
 */
namespace Dalrazo.OpenId.Modelos.Dominio;

public class Scope
{
    public string? Id { get; set; }

    public required string Name { get; set; }

    /// <summary>
    /// Both the array and its elements may be null.
    /// </summary>
    public string?[]? Resources { get; set; }

    public string? Description { get; set; }

    public LocalizedString[]? Descriptions { get; set; }

    public string? DisplayName { get; set; }

    public LocalizedString[]? DisplayNames { get; set; }
}
