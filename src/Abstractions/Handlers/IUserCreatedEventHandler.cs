/*
 * Declares a hook that updates a new user from an external provider's ClaimsPrincipal.
 */
using System.Security.Claims;

namespace Dalrazo.OpenId.Abstractions.Handlers;

public interface IUserCreatedEventHandler<TUser> where TUser : class
{
    Task UpdateUserAsync(TUser user, string provider, ClaimsPrincipal providerUser);
}
