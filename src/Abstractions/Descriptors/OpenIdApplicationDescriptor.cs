/*
 * Adds backchannel logout settings to the OpenIddict application descriptor.
 */
using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Abstractions.Descriptors;
public class OpenIdApplicationDescriptor : OpenIddictApplicationDescriptor
{
    public bool BackchannelLogoutSessionRequired { get; set; }
    /// <summary>
    /// Starts as an empty set, so it is non-null unless replaced, and duplicate Uri entries
    /// collapse.
    /// </summary>
    public HashSet<Uri> BackchannelLogoutUris { get; set; } = new HashSet<Uri>();
}
