using OpenIddict.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores
{
    /// <summary>
    /// Provides methods allowing to manage the authorizations stored in a database using Entity Framework Core.
    /// </summary>
    public class OpenIdEntityFrameworkCoreAuthorizationStore

        : OpenIdEntityFrameworkCoreAuthorizationStore<OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreSession, OpenIdEntityFrameworkCoreToken, string> 
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenIdEntityFrameworkCoreAuthorizationStore"/> class.
        /// </summary>
        public OpenIdEntityFrameworkCoreAuthorizationStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : base(cache, context, options)
        {
        }
    }

    /// <summary>
    /// Provides methods allowing to manage the authorizations stored in a database using Entity Framework Core.
    /// </summary>
    /// <typeparam name="TKey">The type of the entity primary keys.</typeparam>
    public class OpenIdEntityFrameworkCoreAuthorizationStore<TKey> :

        OpenIdEntityFrameworkCoreAuthorizationStore<OpenIdEntityFrameworkCoreAuthorization<TKey>, OpenIdEntityFrameworkCoreApplication<TKey>, OpenIdEntityFrameworkCoreSession<TKey>, OpenIdEntityFrameworkCoreToken<TKey>, TKey> 
        
        where TKey : IEquatable<TKey>
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenIdEntityFrameworkCoreAuthorizationStore{TKey}"/> class.
        /// </summary>
        public OpenIdEntityFrameworkCoreAuthorizationStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) : base(cache, context, options)
        {
        }
    }
}
