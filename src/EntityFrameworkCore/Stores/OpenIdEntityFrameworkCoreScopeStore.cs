/*
 * Three classes narrow OpenIddict's Entity Framework Core scope store to this library's scope
 * entities. The non-generic class fixes the key to string. The one-parameter class lets the caller
 * choose the key type. The two-parameter class inherits its storage behavior from
 * OpenIddictEntityFrameworkCoreScopeStore and also declares IOpenIdScopeStore<TScope>. Each
 * constructor only forwards the memory cache, the EF Core context and the options monitor to its
 * base, so no class adds state.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores {
    /// <summary>
    /// Providencia un datos para Scopes
    /// </summary>
    public class OpenIdEntityFrameworkCoreScopeStore : 
        OpenIdEntityFrameworkCoreScopeStore<OpenIdEntityFrameworkCoreScope,string> {
        /// <summary>
        /// Closing TKey to string means scope identifiers are strings when this default store is
        /// used.
        /// </summary>
        public OpenIdEntityFrameworkCoreScopeStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : 
            base(cache, context, options) {
        }
    }

    /// <summary>
    /// Providencia un datos para Scopes
    /// </summary>
    public class OpenIdEntityFrameworkCoreScopeStore<TKey> :
        OpenIdEntityFrameworkCoreScopeStore<OpenIdEntityFrameworkCoreScope<TKey>,TKey>
        where TKey : IEquatable<TKey> {

        /// <summary>
        /// TKey keeps the IEquatable&lt;TKey&gt; constraint because the base store requires it.
        /// </summary>
        public OpenIdEntityFrameworkCoreScopeStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : 
            base(cache, context, options) {
        }
    }

    /// <summary>
    /// Providencia un datos para Scopes
    /// </summary>
    public class OpenIdEntityFrameworkCoreScopeStore<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.Interfaces)] TScope, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.Interfaces)] TKey> : OpenIddictEntityFrameworkCoreScopeStore<TScope, TKey>, IOpenIdScopeStore<TScope>
        where TScope : OpenIdEntityFrameworkCoreScope<TKey> 
        where TKey : IEquatable<TKey> {

        /// <summary>
        /// The DynamicallyAccessedMembers attributes tell the trimmer to keep the interfaces of the
        /// concrete TScope and TKey types.
        /// </summary>
        public OpenIdEntityFrameworkCoreScopeStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : 
            base(cache, context, options) {
        }
    }
}
