/*
 * Declares a hook that fills a ClaimsIdentity for a user signing in to a given client.
 */
using System.Security.Claims;

namespace Dalrazo.OpenId.Abstractions.Handlers;

public interface ISignInEventHandler<TUser> where TUser : class
{
    Task PopulateClaimsIdentityAsync(ClaimsIdentity identity, TUser user, string clientId);
}
