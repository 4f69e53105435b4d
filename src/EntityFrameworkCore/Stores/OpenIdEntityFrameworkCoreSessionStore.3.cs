using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// Provides methods allowing to manage the session stored in a database.
/// </summary>
/// <typeparam name="TContext">The type of the Entity Framework database context.</typeparam>
/// <typeparam name="TKey">The type of the entity primary key.</typeparam>
// ReSharper disable once UnusedType.Global
public class OpenIdEntityFrameworkCoreSessionStore<TContext, TKey> : OpenIdEntityFrameworkCoreSessionStore<OpenIdEntityFrameworkCoreSession<TKey>, OpenIdEntityFrameworkCoreApplication<TKey>, OpenIdEntityFrameworkCoreAuthorization<TKey>, OpenIdEntityFrameworkCoreToken<TKey>, TContext, TKey>
    where TContext : DbContext
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Fixes the session, application, authorization and token types to the
    /// OpenIdEntityFrameworkCore models keyed by TKey. Passes the cache, context and options
    /// unchanged to the generic session store constructor.
    /// </summary>
    public OpenIdEntityFrameworkCoreSessionStore(IMemoryCache cache, TContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : base(cache, context, options)
    {
    }
}
