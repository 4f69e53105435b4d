/*
 * Extends the OpenIddict application descriptor with a subject and back-channel logout settings.
 */
using OpenIddict.Abstractions;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;

public class OpenIdApplicationDescriptor : OpenIddictApplicationDescriptor
{
    public string? Subject { get; set; }
    public bool BackchannelLogoutSessionRequired { get; set; }
    /// <summary>
    /// Starts empty; the set drops duplicate URIs.
    /// </summary>
    public HashSet<Uri> BackchannelLogoutUris { get; set; } = [];
}
