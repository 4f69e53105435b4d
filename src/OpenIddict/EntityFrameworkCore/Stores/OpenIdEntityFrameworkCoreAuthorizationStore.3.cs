/*
 * Supplies a ready-to-use authorization store that closes the generic
 * OpenIdEntityFrameworkCoreAuthorizationStore over the default authorization, application, session
 * and token entities with string keys. Its constructor passes the memory cache, database context
 * and options monitor straight to that base.
 */
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores
{
    /// <summary>
    /// The authorization type comes first in this base's type arguments, ahead of the application
    /// type, which is the reverse of the application store's ordering.
    /// </summary>
    public class OpenIdEntityFrameworkCoreAuthorizationStore : OpenIdEntityFrameworkCoreAuthorizationStore<OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreSession, OpenIdEntityFrameworkCoreToken, string>
    {
        /// <summary>
        /// Initializes a new instance of <see cref="OpenIdEntityFrameworkCoreAuthorizationStore{TAuthorization, TApplication, TSession, TToken, TKey}"/>.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="options">The optional <see cref="OpenIddictEntityFrameworkCoreOptions"/>.</param>
        public OpenIdEntityFrameworkCoreAuthorizationStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options)
        {
        }
    }
}
