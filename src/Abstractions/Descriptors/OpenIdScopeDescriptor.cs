/*
 * Derives from the OpenIddict scope descriptor without adding any members.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Descriptors;

public class OpenIdScopeDescriptor :OpenIddictScopeDescriptor 
{
}
