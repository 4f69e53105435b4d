using OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

public class OpenIdEntityFrameworkCoreToken : OpenIdEntityFrameworkCoreToken<string,
    OpenIdEntityFrameworkCoreApplication,
    OpenIdEntityFrameworkCoreAuthorization,
    OpenIdEntityFrameworkCoreSession>
{
    public OpenIdEntityFrameworkCoreToken()
    {
        Id = Guid.NewGuid().ToString();
    }
}

public class OpenIdEntityFrameworkCoreToken<TKey> : OpenIdEntityFrameworkCoreToken<TKey,
    OpenIdEntityFrameworkCoreApplication<TKey>,
    OpenIdEntityFrameworkCoreAuthorization<TKey>,
    OpenIdEntityFrameworkCoreSession<TKey>> where TKey : IEquatable<TKey>
{
}

public class OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    : OpenIddictEntityFrameworkCoreToken<TKey, TApplication, TAuthorization>
    where TKey : IEquatable<TKey>
    where TApplication : class
    where TAuthorization : class
    where TSession : class
{

    /// <summary>
    /// Gets or sets the session navigation, resolved by using the unique key
    /// stored in the token with the value specified in <see cref="OpenIdEntityFrameworkCoreSession"/>.
    /// </summary>
    public virtual TSession Session { get; set; }

    /// <summary>
    /// Gets or sets the unique key of the session linked
    /// to the current token.
    /// </summary>
    public virtual TKey SessionId { get; set; }
}
