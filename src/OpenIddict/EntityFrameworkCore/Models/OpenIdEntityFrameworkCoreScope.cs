/*
 * Scope entities built on OpenIddict's scope model. The string-keyed form assigns a new GUID
 * string to Id when constructed.
 */
using OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

public class OpenIdEntityFrameworkCoreScope : OpenIdEntityFrameworkCoreScope<string>
{

    public OpenIdEntityFrameworkCoreScope()
    {
        Id = Guid.NewGuid().ToString();
    }
}


public class OpenIdEntityFrameworkCoreScope<TKey> : OpenIddictEntityFrameworkCoreScope<TKey>
    where TKey : IEquatable<TKey>
{
}
