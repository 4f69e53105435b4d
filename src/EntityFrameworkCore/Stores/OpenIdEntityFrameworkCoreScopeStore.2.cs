using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using OpenIddict.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// Provides methods allowing to manage the scopes stored in a database.
/// </summary>
/// <typeparam name="TScope">The type of the Scope entity.</typeparam>
/// <typeparam name="TContext">The type of the Entity Framework database context.</typeparam>
/// <typeparam name="TKey">The type of the entity primary key.</typeparam>
// ReSharper disable once UnusedType.Global
public class OpenIdEntityFrameworkCoreScopeStore<TScope, TContext, TKey> : OpenIddictEntityFrameworkCoreScopeStore<TScope, TContext, TKey>, IOpenIdScopeStore<TScope>
    where TScope : OpenIdEntityFrameworkCoreScope<TKey>
    where TContext : DbContext
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Passes the shared memory cache, the database context and the options monitor unchanged to
    /// the OpenIddict base store. Every read and write follows the base behaviour; this type only
    /// adds the IOpenIdScopeStore contract.
    /// </summary>
    public OpenIdEntityFrameworkCoreScopeStore(IMemoryCache cache, TContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : base(cache, context, options)
    {
    }
}
