/*
 * Adds a nullable session identifier to the OpenIddict token descriptor.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;

public class OpenIdTokenDescriptor : OpenIddictTokenDescriptor
{
    public string? SessionId { get; set; }
}
