namespace Dalrazo.OpenId.OpenIddict.Abstractions.Handlers;

/// <summary>
/// Hook that fills the userinfo response. The implementation adds entries to the given dictionary
/// rather than returning a new one.
/// </summary>
public interface IUserInfoEventHandler<TUser> where TUser : class
{
    /// <summary>
    /// Asynchronously populates the specified claims using the specified user.
    /// </summary>
    /// <param name="claims">The <see cref="Dictionary{TKey,TValue}"/> containing all the claims.</param>
    /// <param name="user">The user corresponding to the claims.</param>
    /// <param name="cancellationToken">
    /// The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.
    /// </param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the asynchronous operation.</returns>
    Task PopulateClaimsAsync (
        Dictionary<string, object> claims,
        TUser user,
        CancellationToken cancellationToken = default);
}
