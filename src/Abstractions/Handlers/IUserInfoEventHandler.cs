/*
 * Declares a hook that adds a user's claims to a mutable dictionary.
 */
namespace Dalrazo.OpenId.Abstractions.Handlers;

public interface IUserInfoEventHandler<TUser> where TUser : class
{
    Task PopulateClaimsAsync(Dictionary<string,object> claims, TUser user);
}
