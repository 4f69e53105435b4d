/*
 * Domain model of a session opened for a subject through an application, recording its location,
 * user agent, creation, expiration and redemption times, status and provider name.
 */
namespace Dalrazo.OpenId.Modelos.Dominio;

public class Session
{
    public virtual required string Id { get; set; }

    public virtual required string Subject { get; set; }
    public virtual required GeoLocation GeoLocation { get; set; }

    public virtual string? UserAgent { get; set; }

    public virtual required DateTimeOffset CreationDate { get; set; }

    public virtual DateTimeOffset? ExpirationDate { get; set; }

    public virtual DateTimeOffset? RedemptionDate { get; set; }

    public virtual required Status Status { get; set; }

    public virtual string? ProviderName { get; set; }
    /// <summary>
    /// Required even when the Application navigation property is null, so the link survives without
    /// loading it.
    /// </summary>
    public virtual required string ApplicationId { get; set; }
    public virtual Application? Application { get; set; }
}
