/*
 * Domain model of a client application: its client credentials, its application, client and
 * consent types, display names, granted permissions, redirect and logout URIs, and the sessions
 * opened through it. Members are virtual, so subclasses or proxies can override them.
 */
namespace Dalrazo.OpenId.Modelos.Dominio;

public class Application
{
    public virtual string? Id { get; set; }

    public virtual required ApplicationType ApplicationType { get; set; }
    public virtual required string ClientId { get; set; }

    public virtual string? ClientSecret { get; set; }

    public virtual required ClientType ClientType { get; set; }

    public virtual required ConsentType ConsentType { get; set; }

    public virtual required string DisplayName { get; set; }

    public virtual LocalizedString[]? DisplayNames { get; set; }

    public virtual required string[] Permissions { get; set; }

    public virtual string? Image { get; set; }
    public virtual string[]? RedirectUris { get; set; }

    public virtual string[]? PostLogoutRedirectUris { get; set; }

    public virtual string[]? BackchannelLogoutUris { get; set; }

    public virtual bool? BackchannelLogoutSessionRequired { get; set; }

    /// <summary>
    /// Reverse side of Session.Application; each listed Session names this application through
    /// ApplicationId.
    /// </summary>
    public virtual ICollection<Session>? Sessions { get; set; }
}
