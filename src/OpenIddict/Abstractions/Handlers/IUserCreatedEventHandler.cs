/*
 * Contract for updating a newly created user from an external provider's name and claims.
 */
using System.Security.Claims;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Handlers;

/// <summary>
/// TUser must be a reference type.
/// </summary>
public interface IUserCreatedEventHandler<TUser>
    where TUser : class
{
    public Task UpdateUserAsync(TUser user, string provider, ClaimsPrincipal providerUser);
}
