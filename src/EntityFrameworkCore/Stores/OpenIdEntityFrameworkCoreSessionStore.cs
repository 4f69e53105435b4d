/*
 * Two subclasses fix the type arguments of the five-parameter session store, whose class takes
 * session, application, authorization, token and key types. One uses the default entities with
 * string keys, and the other leaves the key type open. Both constructors pass the cache, context
 * and options straight to the base.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores {
    public class OpenIdEntityFrameworkCoreSessionStore : OpenIdEntityFrameworkCoreSessionStore<OpenIdEntityFrameworkCoreSession, OpenIdEntityFrameworkCoreApplication,
        OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreToken, string> {
        public OpenIdEntityFrameworkCoreSessionStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : 
            base(cache, context, options) {
        }
    }

    /// <summary>
    /// All four entity types are closed over the same TKey, so sessions, applications,
    /// authorizations and tokens share one key type.
    /// </summary>
    public class OpenIdEntityFrameworkCoreSessionStore<TKey> : OpenIdEntityFrameworkCoreSessionStore<OpenIdEntityFrameworkCoreSession<TKey>, OpenIdEntityFrameworkCoreApplication<TKey>,
        OpenIdEntityFrameworkCoreAuthorization<TKey>, OpenIdEntityFrameworkCoreToken<TKey>, TKey>
        where TKey : IEquatable<TKey> {
        public OpenIdEntityFrameworkCoreSessionStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : 
            base(cache, context, options) {
        }
    }
}
