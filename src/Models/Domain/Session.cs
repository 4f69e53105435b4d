namespace Dalrazo.OpenId.Models.Domain;

/// <summary>
/// A user sign-in session tied to one application. Subject, CreationDate, Status and ApplicationId
/// must be set at construction, while ExpirationDate and RedemptionDate stay null until they apply.
/// The Application navigation starts as default! only to satisfy nullability analysis, so it is
/// null until it is assigned or loaded, and code must not read it unless the relation was included.
/// </summary>
public class Session
{
    /// <summary>
    /// Gets or sets the unique identifier associated with the session.
    /// 
    /// </summary>
    public virtual required string Id { get; set; }

    /// <summary>
    /// Gets or sets the subject associated with the session.
    /// </summary>
    public virtual required string Subject { get; set; }

    /// <summary>
    /// Gets or sets the creation date of the session.
    /// </summary>
    public virtual required DateTimeOffset CreationDate { get; set; }

    /// <summary>
    /// Gets or sets the expiration date of the session, if applicable.
    /// </summary>
    public virtual DateTimeOffset? ExpirationDate { get; set; }

    /// <summary>
    /// Gets or sets the redemption date of the session, if applicable.
    /// </summary>
    public virtual DateTimeOffset? RedemptionDate { get; set; }

    /// <summary>
    /// Gets or sets the status of the session.
    /// </summary>
    public virtual required Status Status { get; set; }

    /// <summary>
    /// Gets or sets the provider name associated with the session.
    /// 
    /// Note: depending on the session manager used when creating it,
    /// this property may be hashed or encrypted for security reasons.
    /// </summary>
    public virtual string ProviderName { get; set; }

    /// <summary>
    /// Gets or sets the application identifier associated with the session.
    /// </summary>
    public virtual required string ApplicationId { get; set; }

    /// <summary>
    /// Gets or sets the navigation property for the related application.
    /// </summary>
    public virtual Application Application { get; set; } = default!;
}
