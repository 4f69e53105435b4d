using System.Security.Claims;

namespace Dalrazo.OpenId.OpenIddict.Abstractions.Handlers;

/// <summary>
/// Hook that fills the sign-in identity for a user. The client id is passed in so claims can differ
/// per client application.
/// </summary>
public interface ISignInEventHandler<TUser> where TUser : class
{
    /// <summary>
    /// Populates the user claims using the specified <see cref="ClaimsIdentity"/> instance.
    /// </summary>
    /// <param name="identity">The <see cref="ClaimsIdentity"/> instance to complete.</param>
    /// <param name="user">The user corresponding to the claims.</param>
    /// <param name="clientId">The client identifier.</param>
    /// <param name="cancellationToken">
    /// The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.
    /// </param>
    /// <returns>A <see cref="Task"/> that can be used to monitor the asynchronous operation.</returns>
    Task PopulateClaimsIdentityAsync (
        ClaimsIdentity identity,
        TUser user,
        string clientId,
        CancellationToken cancellationToken = default);
}
