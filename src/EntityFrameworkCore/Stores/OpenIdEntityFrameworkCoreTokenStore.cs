/*
 * Two subclasses fix the entity types of the generic token store: one uses the string-keyed model
 * classes, the other the model classes keyed by a chosen TKey. Neither adds behavior, since each
 * constructor passes the cache, context and options monitor unchanged to the base store.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores {
    /// <summary>
    /// Closes every type parameter, with string as the key type.
    /// </summary>
    public class OpenIdEntityFrameworkCoreTokenStore : OpenIdEntityFrameworkCoreTokenStore<OpenIdEntityFrameworkCoreToken, OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreSession, string> {
        public OpenIdEntityFrameworkCoreTokenStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options) {
        }
    }

    /// <summary>
    /// Leaves only the key type open, and the token, application, authorization and session models
    /// all share that same TKey.
    /// </summary>
    public class OpenIdEntityFrameworkCoreTokenStore<TKey> : OpenIdEntityFrameworkCoreTokenStore<OpenIdEntityFrameworkCoreToken<TKey>, OpenIdEntityFrameworkCoreApplication<TKey>, OpenIdEntityFrameworkCoreAuthorization<TKey>, OpenIdEntityFrameworkCoreSession<TKey>, TKey> where TKey : IEquatable<TKey> {
        public OpenIdEntityFrameworkCoreTokenStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options) {
        }
    }
}
