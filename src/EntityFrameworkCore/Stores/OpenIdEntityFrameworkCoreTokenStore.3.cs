/*
 * Fixes the generic token store to the built-in token, application, authorization and session
 * entity types, all sharing one key type, so callers only choose the DbContext and the key.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// TContext must derive from DbContext and TKey must implement IEquatable&lt;TKey&gt;, and each of
/// the four entity types is closed over that same TKey.
/// </summary>
public class OpenIdEntityFrameworkCoreTokenStore<TContext, TKey> : OpenIdEntityFrameworkCoreTokenStore<OpenIdEntityFrameworkCoreToken<TKey>, OpenIdEntityFrameworkCoreApplication<TKey>, OpenIdEntityFrameworkCoreAuthorization<TKey>, OpenIdEntityFrameworkCoreSession<TKey>, TContext, TKey>
    where TContext : DbContext
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Adds no logic of its own: the memory cache, context and options monitor are passed straight
    /// to the base constructor in the same order.
    /// </summary>
    public OpenIdEntityFrameworkCoreTokenStore(IMemoryCache cache, TContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : base(cache, context, options)
    {
    }
}
