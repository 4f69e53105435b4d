/*
 * Carries the fields used to create or update a session.
 */
namespace Dalrazo.OpenId.Abstractions.Descriptors;
/// <summary>
/// Every property is nullable with no default, so an unset field stays null rather than taking a
/// value.
/// </summary>
public class OpenIdSessionDescriptor
{
    public string? ApplicationId { get; set; }
    public string? Subject { get; set; }
    public string? ProviderSessionId { get; set; }
    public string? ProviderName { get; set; }
    public string? Status { get; set; }
    public DateTimeOffset? CreationDate { get; set; } 
    public DateTimeOffset? ExpirationDate { get; set; }
    public DateTimeOffset? RedemptionDate { get; set; }
}
