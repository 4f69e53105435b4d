/*
 * Adds a nullable session identifier to the OpenIddict authorization descriptor.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
public class OpenIdAuthorizationDescriptor : OpenIddictAuthorizationDescriptor
{
    public string? SessionId { get; set; }
}
