using System.Diagnostics.CodeAnalysis;

namespace Dalrazo.OpenId.Models.Domain;

/// <summary>
/// Represents an OpenIddict application.
/// </summary>
public class Application
{
    /// <summary>
    /// Gets or sets the unique identifier associated with the application.
    /// 
    /// </summary>
    public virtual string Id { get; set; }

    /// <summary>
    /// Gets or sets the application type.
    /// </summary>
    public virtual required ApplicationType ApplicationType { get; set; }

    /// <summary>
    /// Gets or sets the client identifier associated with the application.
    /// 
    /// </summary>
    public virtual required string ClientId { get; set; }

    /// <summary>
    /// Gets or sets the client secret associated with the application.
    /// 
    /// Note: depending on the application manager used when creating it,
    /// this property may be hashed or encrypted for security reasons.
    /// 
    /// </summary>
    public virtual string ClientSecret { get; set; }

    /// <summary>
    /// Gets or sets the client type associated with the application.
    /// </summary>
    public virtual required ClientType ClientType { get; set; }

    /// <summary>
    /// Gets or sets the consent type associated with the application.
    /// </summary>
    public virtual required ConsentType ConsentType { get; set; }

    /// <summary>
    /// Gets or sets the display name associated with the application.
    /// 
    /// Note: depending on the application manager used when creating it,
    /// the display name may be stored in clear text or encrypted.
    /// 
    /// </summary>
    public virtual required string DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the localized display names associated with the application,
    /// one entry per culture name with the corresponding localized version of the display name.
    /// 
    /// Note: depending on the application manager used when creating it,
    /// this property may be stored in clear text or encrypted.
    /// 
    /// </summary>
    public virtual LocalizedString[] DisplayNames { get; set; }

    /// <summary>
    /// Gets or sets the permissions associated with the application.
    /// </summary>
    public virtual required string[] Permissions { get; set; }

    /// <summary>
    /// Gets or sets the image associated with this application.
    /// </summary>
    public virtual string Image { get; set; }

    /// <summary>
    /// Gets or sets the redirect callback URLs associated with the application.
    /// </summary>
    public virtual string[] RedirectUris { get; set; }

    /// <summary>
    /// Gets or sets the logout callback URLs associated with the application.
    /// </summary>
    public virtual string[] PostLogoutRedirectUris { get; set; }

    /// <summary>
    /// Gets or sets the backchannel logout URLs associated with the application.
    /// </summary>
    public virtual string[] BackchannelLogoutUris { get; set; }

    /// <summary>
    /// If, in the logout token, a Session ID sid Claim is REQUIRED to be included, even if the Subject sub Claim is included.
    /// </summary>
    public virtual bool? BackchannelLogoutSessionRequired { get; set; }

    /// <summary>
    /// Sessions started by this application; each Session points back here through its
    /// ApplicationId and Application navigation. The collection has no initializer, so it may be
    /// null when the application is created in code or loaded without it, and callers must check
    /// before adding or enumerating. Keeping it virtual, like the other members, lets an ORM proxy
    /// the entity and load the collection on first access.
    /// </summary>
    public virtual ICollection<Session> Sessions { get; set; }
}
