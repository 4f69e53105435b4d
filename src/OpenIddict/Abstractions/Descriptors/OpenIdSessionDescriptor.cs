/*
 * Carries session values as plain settable properties mirroring the domain session's fields.
 */
using Dalrazo.OpenId.Modelos.Dominio;
using System;
using System.Text.Json;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;

public class OpenIdSessionDescriptor
{
    public string? ApplicationId { get; set; }
    public string? Subject { get; set; }
    public string? ProviderSessionId { get; set; }
    public string? ProviderName { get; set; }
    /// <summary>
    /// Starts as a new instance, so it is non-null unless reassigned.
    /// </summary>
    public GeoLocation GeoLocation { get; set; } = new();
    /// <summary>
    /// Held as text, unlike the domain session's Status type.
    /// </summary>
    public string? Status { get; set; }
    public string? UserAgent { get; set; }
    public DateTimeOffset? CreationDate { get; set; }
    public DateTimeOffset? ExpirationDate { get; set; }
    public DateTimeOffset? RedemptionDate { get; set; }
    public DateTimeOffset? LastActivity { get; set; }
}
