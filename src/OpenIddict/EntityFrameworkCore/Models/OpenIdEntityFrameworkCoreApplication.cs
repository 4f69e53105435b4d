/*
 * Defines the application entity in three layers. The open generic adds backchannel logout fields
 * and a sessions collection to OpenIddict's application. The one-parameter form fills in the
 * matching default entity types. The non-generic form uses string keys, set to a new GUID string
 * when constructed.
 */
using OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

public class OpenIdEntityFrameworkCoreApplication : OpenIdEntityFrameworkCoreApplication<string,
    OpenIdEntityFrameworkCoreAuthorization,
    OpenIdEntityFrameworkCoreSession,
    OpenIdEntityFrameworkCoreToken>
{
    public OpenIdEntityFrameworkCoreApplication()
    {
        Id = Guid.NewGuid().ToString();
    }
}

public class OpenIdEntityFrameworkCoreApplication<TKey> : OpenIdEntityFrameworkCoreApplication<TKey,
    OpenIdEntityFrameworkCoreAuthorization<TKey>,
    OpenIdEntityFrameworkCoreSession<TKey>,
    OpenIdEntityFrameworkCoreToken<TKey>> where TKey : IEquatable<TKey>
{
}

public class OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken> :
    OpenIddictEntityFrameworkCoreApplication<TKey, TAuthorization, TToken>
    where TKey : IEquatable<TKey>
    where TAuthorization : class
    where TSession : class
    where TToken : class
{
    public virtual string? BackchannelLogoutUris { get; set; }

    public virtual bool BackchannelLogoutSessionRequired { get; set; }

    /// <summary>
    /// Starts as an empty set, so the navigation is not null on newly created entities.
    /// </summary>
    public virtual ICollection<TSession> Sessions { get; } = new HashSet<TSession>();
}
