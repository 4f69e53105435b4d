using System.Diagnostics.CodeAnalysis;

namespace Dalrazo.OpenId.Models.Domain;

/// <summary>
/// Represents an OpenIddict scope.
/// </summary>
public class Scope
{
    /// <summary>
    /// Gets or sets the unique identifier associated with the scope.
    /// </summary>
    public string Id { get; set; } 

    /// <summary>
    /// Gets or sets the name associated with the scope.
    /// </summary>
    public required string Name { get; set; } 

    /// <summary>
    /// Gets or sets the list of resources associated with the scope.
    /// </summary>
    public string[] Resources { get; set; }

    /// <summary>
    /// Gets or sets the public description associated with the scope.
    /// </summary>
    public string Description { get; set; } 

    /// <summary>
    /// Gets or sets the localized descriptions associated with the scope,
    /// one entry per culture name with the corresponding localized version of the description.
    /// </summary>
    public LocalizedString[] Descriptions { get; set; } 

    /// <summary>
    /// Gets or sets the public display name associated with the scope.
    /// </summary>
    public string DisplayName { get; set; } 

    /// <summary>
    /// Gets or sets the localized display names associated with the scope,
    /// one entry per culture name with the corresponding localized version of the display name.
    /// </summary>
    public LocalizedString[] DisplayNames { get; set; } 
}
