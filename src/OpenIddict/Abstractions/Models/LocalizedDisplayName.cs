namespace Dalrazo.OpenId.OpenIddict.Abstractions.Models;
/// <summary>
/// Represents a pair of [culture, name] holding a localized value.
/// </summary>
public class LocalizedDisplayName
{
    /// <summary>
    /// Gets the culture name.
    /// </summary>
    public required string Culture { get; set; }

    /// <summary>
    /// Gets the localized name.
    /// </summary>
    public required string Name { get; set; }
}
