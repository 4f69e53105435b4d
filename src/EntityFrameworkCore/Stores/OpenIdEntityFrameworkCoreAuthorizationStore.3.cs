/*
 * Gives a shorthand authorization store whose entity types are fixed to the default authorization,
 * application, session and token models. Only the context and key type are left open, and the
 * cache, context and options are passed through unchanged.
 */
using Dalrazo.OpenId.Abstractions.Stores;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// Authorization comes first in the type arguments here, matching the parameter order of the full
/// generic store.
/// </summary>
public class OpenIdEntityFrameworkCoreAuthorizationStore<TContext, TKey>(
    IMemoryCache cache,
    TContext context,
    IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
    : OpenIdEntityFrameworkCoreAuthorizationStore<
        OpenIdEntityFrameworkCoreAuthorization<TKey>, OpenIdEntityFrameworkCoreApplication<TKey>,
        OpenIdEntityFrameworkCoreSession<TKey>, OpenIdEntityFrameworkCoreToken<TKey>, TContext, TKey>(cache, context,
        options)
    where TContext : DbContext
    where TKey : IEquatable<TKey>;
