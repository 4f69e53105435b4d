/*
 * Models an application's client settings and backchannel logout options.
 */
namespace Dalrazo.OpenId.Abstractions.Models;
/// <summary>
/// Only the first six properties are virtual, so a derived type can override those but not the
/// display, permission, image, URI or backchannel members.
/// </summary>
public class Application
{
    public virtual string? Id { get; set; }
    public virtual string? ApplicationType { get; set; }
    public virtual string? ClientId { get; set; }
    public virtual string? ClientSecret { get; set; }
    public virtual string?  ClientType { get; set; }
    public virtual string?   ConsentType { get; set; }
    public string? DisplayName { get; set; }
    public LocalizedDisplayName[]? DisplayNames { get; set; }
    public string[]? Permissions { get; set; }
    public string? Image { get; set; }
    public string[]? RedirectUris { get; set; }
    public string[]? PostLogoutRedirectUris { get; set; }
    public string[]? BackchannelLogoutUris { get; set; }
    /// <summary>
    /// Defaults to false when not set.
    /// </summary>
    public bool BackchannelLogoutSessionRequired { get; set; }
    
}
