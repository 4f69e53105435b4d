/*
 * Fixes the generic Entity Framework Core token store to the default token, application,
 * authorization and session models with string keys, adding no behavior of its own.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;

public class OpenIdEntityFrameworkCoreTokenStore : OpenIdEntityFrameworkCoreTokenStore<OpenIdEntityFrameworkCoreToken,OpenIdEntityFrameworkCoreApplication,OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreSession, string>
{
	/// <summary>
	/// Passes all three dependencies unchanged to the base constructor.
	/// </summary>
	public OpenIdEntityFrameworkCoreTokenStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) :base(cache, context, options)
	{
	}
}
