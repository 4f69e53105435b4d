/*
 * Pairs a culture with a display name for that culture.
 */
namespace Dalrazo.OpenId.Abstractions.Models;

public class LocalizedDisplayName
{
    public required string Culture { get; set; }
    public required string? Name { get; set; }   
}
