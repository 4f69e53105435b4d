/*
 * Persistence contract for the OpenID data, built on the Identity broker for the same TUser so one
 * implementation serves both user data and these sets. Applications, authorizations, authorization
 * scopes, sessions and tokens all follow one shape: a queryable property for reads and three
 * asynchronous writes that each return an entity. Reads are IQueryable, so filtering and
 * projection are left to callers.
 */
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Brokers.BasesDeDatos;

public interface IBrokerBaseDeDatos<TUser> : Dalrazo.Identity.Brokers.BasesDeDatos.IBrokerBaseDeDatos<TUser>
    where TUser : User<TUser>
{
    /// <summary>
    /// Queryable root for applications; callers compose filters and projections on it before
    /// materializing results.
    /// </summary>
    IQueryable<Application<TUser>> Applications { get; }

    System.Threading.Tasks.Task<Application<TUser>> InsertApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default);

    /// <summary>
    /// The update takes the caller's concurrency token as an argument separate from the entity;
    /// authorizations, sessions and tokens use the same pairing.
    /// </summary>
    System.Threading.Tasks.Task<Application<TUser>> UpdateApplicationAsync(Application<TUser> application, string concurrencyToken, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Application<TUser>> DeleteApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default);


    IQueryable<Authorization<TUser>> Authorizations { get; }

    System.Threading.Tasks.Task<Authorization<TUser>> InsertAuthorizationAsync(Authorization<TUser> authorization, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Authorization<TUser>> UpdateAuthorizationAsync(Authorization<TUser> authorization, string concurrencyToken, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Authorization<TUser>> DeleteAuthorizationAsync(Authorization<TUser> authorization, CancellationToken cancellationToken = default);


    IQueryable<AuthorizationScope<TUser>> AuthorizationScopes { get; }

    System.Threading.Tasks.Task<AuthorizationScope<TUser>> InsertAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other four sets, the scope update has no concurrency token parameter, so callers
    /// have none to pass here.
    /// </summary>
    System.Threading.Tasks.Task<AuthorizationScope<TUser>> UpdateAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<AuthorizationScope<TUser>> DeleteAuthorizationScopeAsync(AuthorizationScope<TUser> authorizationScope, CancellationToken cancellationToken = default);


    IQueryable<Session<TUser>> Sessions { get; }

    System.Threading.Tasks.Task<Session<TUser>> InsertSessionAsync(Session<TUser> session, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Session<TUser>> UpdateSessionAsync(Session<TUser> session, string concurrencyToken, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Session<TUser>> DeleteSessionAsync(Session<TUser> session, CancellationToken cancellationToken = default);


    /// <summary>
    /// Tokens close the list, and their writes use the same parameters in the same order as the
    /// session writes.
    /// </summary>
    IQueryable<Token<TUser>> Tokens { get; }

    System.Threading.Tasks.Task<Token<TUser>> InsertTokenAsync(Token<TUser> token, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Token<TUser>> UpdateTokenAsync(Token<TUser> token, string concurrencyToken, CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<Token<TUser>> DeleteTokenAsync(Token<TUser> token, CancellationToken cancellationToken = default);
}
