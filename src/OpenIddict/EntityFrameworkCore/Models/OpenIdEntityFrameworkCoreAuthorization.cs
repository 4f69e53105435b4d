using OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

/// <summary>
/// String-keyed authorization; like the other entities, it gets a fresh GUID string Id when
/// constructed.
/// </summary>
public class OpenIdEntityFrameworkCoreAuthorization :OpenIdEntityFrameworkCoreAuthorization<string, 
    OpenIdEntityFrameworkCoreApplication,
    OpenIdEntityFrameworkCoreSession,
    OpenIdEntityFrameworkCoreToken>
{
    public OpenIdEntityFrameworkCoreAuthorization()
    {
        Id = Guid.NewGuid().ToString();
    }
}

public class OpenIdEntityFrameworkCoreAuthorization<TKey> : OpenIdEntityFrameworkCoreAuthorization<TKey, 
    OpenIdEntityFrameworkCoreApplication<TKey>,
    OpenIdEntityFrameworkCoreSession<TKey>,
    OpenIdEntityFrameworkCoreToken<TKey>> where TKey : IEquatable<TKey>
{
}

/// <summary>
/// Adds a session link to the OpenIddict authorization. The session configuration shown maps only
/// the token to session relationship, so this pair relies on convention or on other configuration.
/// </summary>
public class OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken> : OpenIddictEntityFrameworkCoreAuthorization<TKey, TApplication, TToken>
    where TKey : IEquatable<TKey>
    where TApplication : class
    where TSession : class
    where TToken : class
{

    /// <summary>
    /// Gets or sets the session navigation, resolved by using the unique key
    /// stored in the authorization with the value specified in <see cref="OpenIdEntityFrameworkCoreSession"/>.
    /// </summary>
    public virtual TSession Session { get; set; }

    /// <summary>
    /// Gets or sets the unique key of the session linked
    /// to the current authorization.
    /// </summary>
    public virtual TKey SessionId { get; set; }
}
