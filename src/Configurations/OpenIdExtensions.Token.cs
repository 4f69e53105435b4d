/*
 * Handles the OAuth token endpoint for an OpenIddict server, generic over the Identity user type.
 * It reads the request that OpenIddict has already parsed and branches on the grant type. Client
 * credentials and password grants look up the application and open a new session. Authorization
 * code and refresh token grants instead reuse the subject and session id carried by the principal
 * that OpenIddict recovers from the presented code or token. Each successful branch builds a
 * principal through GenerateUserClaimsPrincipalAsync with the sign-in handlers and returns a
 * sign-in on the OpenIddict server scheme, so OpenIddict itself serializes and issues the tokens.
 */
using AutoMapper;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore.Models;
using OpenIddict.Server.AspNetCore;

using Quartz;

using Swashbuckle.AspNetCore.Annotations;

using System.Collections.Immutable;
using System.Security.Claims;

using static OpenIddict.Abstractions.OpenIddictConstants;

using Dalrazo.Core.AutoMapper;
using Dalrazo.Core.OData;
using Dalrazo.Core.Utilidades;

using Dalrazo.OpenId.Abstractions.Handlers;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Models;

using SignInResult = Microsoft.AspNetCore.Identity.SignInResult;

namespace Dalrazo.OpenId.Configurations
{
    /// <summary>
    /// Clase de extensión para la configuración y registro de OpenId.
    /// </summary>
    public static partial class OpenIdExtensions
    {
        /// <summary>
        /// Maneja la petición para la creación de tokens.
        /// </summary>
        [SwaggerOperation( "Creación de tokens", "Genera tokens y una nueva sesión o refresca los tokens de la sesión" )]
        internal static async Task<Results<Ok<OpenIdResponse>, SignInHttpResult, JsonHttpResult<OpenIddictResponse>, ProblemHttpResult>> CreateTokensAsync<TUser>
        (
            [FromForm(Name = "grant_type")] string? grantType,
            [FromForm(Name = "client_id")] string? clientId,
            [FromForm(Name = "client_secret")] string? clientSecret,
            [FromForm(Name = "scope")] string? scope,
            [FromForm(Name = "code")] string? code,
            [FromForm(Name = "redirect_uri")] string? redirectUri,
            [FromForm(Name = "code_verifier")] string? codeVerifier,
            [FromForm(Name = "refresh_token")] string? refreshToken,
            [FromForm(Name = "username")] string? username,
            [FromForm(Name = "password")] string? password,
            [FromForm(Name = "two_factor_code")] string? twoFactorCode,
            [FromForm(Name = "two_factor_recovery_code")] string? twoFactorRecoveryCode,
            HttpContext context,
            [FromServices] IOpenIdSessionManager sessionManager,
            [FromServices] IOpenIdApplicationManager applicationManager,
            [FromServices] IEnumerable<ISignInEventHandler<TUser>> handlers,
            [FromServices] IServiceProvider services,
            CancellationToken token
        ) where TUser : class
        {
            // The OpenIddict request is read from the HTTP context rather than from the form
            // parameters, so it reflects what OpenIddict parsed and validated; a null value means
            // the call did not come through the OpenIddict token pipeline.
            OpenIddictRequest? request = context.GetOpenIddictServerRequest( );
            if( request is null )
                return TypedResults.Problem( "The OpenID Connect request cannot be retrieved.", statusCode: StatusCodes.Status400BadRequest );

            // Branch order matters only for readability, since each request carries exactly one
            // grant_type; any grant not matched by the four checks reaches the exception at the
            // end.
            if( request.IsClientCredentialsGrantType( ) )
            {
                // Note: the client credentials are automatically validated by OpenIddict:
                // if client_id or client_secret are invalid, this action won't be invoked.

                string? clientIdParam = request.ClientId;
                // A null client_id is reported as a client error (400), while a client_id that
                // resolves to nothing is treated as a server-side inconsistency and throws.
                if( clientIdParam is null )
                    return TypedResults.Problem( "The client_id parameter cannot be found.", statusCode: StatusCodes.Status400BadRequest );

                // A missing application throws instead of returning a response, because OpenIddict
                // has already authenticated this client and its disappearance points to
                // inconsistent state.
                object? application = await applicationManager.FindByClientIdAsync( clientIdParam, token: token );
                if( application is null )
                    throw new InvalidOperationException( "Invalid application." );

                // The application's settings must contain a "userid" entry; its value becomes the
                // subject of the session and tokens, so client credential tokens act on behalf of
                // that linked user rather than having no user.
                ImmutableDictionary<string, string> appsettings = await applicationManager.GetSettingsAsync( application, token );
                if( !appsettings.TryGetValue( "userid", out string? userId ) )
                    throw new InvalidOperationException( "Invalid application. Needs linked bot user" );

                // The internal application id, not the public client_id, is what the session is
                // tied to.
                string? applicationId = await applicationManager.GetIdAsync( application, token: token );
                if( applicationId is null )
                    throw new InvalidOperationException( "Invalid application id." );

                // A fresh session is opened on every client credentials request; a null id from
                // the session manager is mapped to a 500 Problem response instead of an exception.
                string? sessionId = await CreateSessionAsync( sessionManager, userId, applicationId, token: token );
                if( sessionId is null )
                    return TypedResults.Problem( "Error generating session", statusCode: StatusCodes.Status500InternalServerError );

                // Create the claims-based identity that will be used by OpenIddict to generate tokens.
                ClaimsPrincipal principal = await GenerateUserClaimsPrincipalAsync<TUser>( services, userId: userId, sessionId: sessionId,
                    clientId: clientIdParam, scopes: request.GetScopes( ), handlers: handlers );

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return TypedResults.SignIn( principal, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
            }
            else if( request.IsAuthorizationCodeGrantType( ) )
            {
                // Retrieve the claims principal stored in the authorization code.
                AuthenticateResult result = await context.AuthenticateAsync( OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
                // AuthenticateAsync on the OpenIddict server scheme returns the principal that was
                // serialized into the authorization code when it was issued, after OpenIddict has
                // checked the code, redirect_uri and PKCE verifier.
                ClaimsPrincipal? principal = result.Principal;

                // An unsuccessful authentication or a missing principal yields an invalid_request
                // JSON body with status 401 rather than a Problem response, matching the
                // OpenIddict error format clients expect.
                if( !result.Succeeded || principal is null )
                    return TypedResults.Json( new OpenIddictResponse { Error = Errors.InvalidRequest, ErrorDescription = "Invalid code." }, statusCode: StatusCodes.Status401Unauthorized );

                // Both the subject and the session id must be present; no new session is created
                // here, so the tokens stay bound to the session opened when the user first signed
                // in.
                string? userId = principal.GetClaim( Claims.Subject );
                string? sessionId = principal.GetClaim( Claims.SessionId );
                if( userId is null || sessionId is null )
                    return TypedResults.Json( new OpenIddictResponse { Error = Errors.InvalidRequest, ErrorDescription = "Invalid code." }, statusCode: StatusCodes.Status401Unauthorized );

                // Create the claims-based identity that will be used by OpenIddict to generate tokens.
                ClaimsPrincipal identity = await GenerateUserClaimsPrincipalAsync<TUser>( services, userId: userId, sessionId: sessionId,
                    clientId: request.ClientId, scopes: request.GetScopes( ), handlers: handlers );

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return TypedResults.SignIn( identity, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
            }
            else if( request.IsRefreshTokenGrantType( ) )
            {
                // Retrieve the claims principal stored in the refresh token.
                AuthenticateResult result = await context.AuthenticateAsync( OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
                // Same recovery as the authorization code branch, but the principal comes from the
                // presented refresh token, so refreshing keeps the existing session instead of
                // starting another.
                ClaimsPrincipal? principal = result.Principal;

                if( !result.Succeeded || principal is null )
                    return TypedResults.Json( new OpenIddictResponse { Error = Errors.InvalidRequest, ErrorDescription = "Invalid token." }, statusCode: StatusCodes.Status401Unauthorized );

                // A refresh token missing either claim is rejected with the same
                // invalid_request/401 shape, using "Invalid token." as the description.
                string? userId = principal.GetClaim( Claims.Subject );
                string? sessionId = principal.GetClaim( Claims.SessionId );
                if( userId is null || sessionId is null )
                    return TypedResults.Json( new OpenIddictResponse { Error = Errors.InvalidRequest, ErrorDescription = "Invalid token." }, statusCode: StatusCodes.Status401Unauthorized );

                // Create the claims-based identity that will be used by OpenIddict to generate tokens.
                ClaimsPrincipal identity = await GenerateUserClaimsPrincipalAsync<TUser>( services, userId: userId, sessionId: sessionId,
                    clientId: request.ClientId, scopes: request.GetScopes( ), handlers: handlers );

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return TypedResults.SignIn( identity, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
            }
            else if( request.IsPasswordGrantType( ) )
            {
                // Identity services are resolved from the request's provider here because only
                // this branch needs them and TUser is known only through the generic parameter.
                SignInManager<TUser> signInManager = services.GetRequiredService<SignInManager<TUser>>( );
                UserManager<TUser> userManager = services.GetRequiredService<UserManager<TUser>>( );
                // Assigned before any sign-in manager call, so scheme-dependent work in this
                // request uses the OpenIddict server scheme instead of the manager's default.
                signInManager.AuthenticationScheme = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme;

                // Username and password are checked on the parsed request, not on the bound form
                // fields; either one missing gives a 400 Problem.
                if( request.Username is null )
                    return TypedResults.Problem( "'username' is required.", statusCode: StatusCodes.Status400BadRequest );

                if( request.Password is null )
                    return TypedResults.Problem( "'password' is required.", statusCode: StatusCodes.Status400BadRequest );

                // Validate the username/password parameters and ensure the account is not locked out.
                TUser? user = await userManager.FindByEmailAsync( request.Username );
                // The username is matched as an email address; an unknown email gets the same
                // access_denied message as a wrong password, so the response does not reveal which
                // accounts exist.
                if( user is null )
                    return TypedResults.Json(
                        new OpenIddictResponse( )
                        {
                            Error = Errors.AccessDenied,
                            ErrorDescription = "The username/password couple is invalid.",
                        },
                        statusCode: StatusCodes.Status401Unauthorized
                    );

                // Passing true for lockoutOnFailure makes each wrong password count toward
                // lockout, so repeated failures switch the result to IsLockedOut.
                SignInResult result = await signInManager.CheckPasswordSignInAsync( user, request.Password, true );
                // A locked-out account is reported with its own message before any two-factor
                // handling, so no 2FA code is checked while the lockout lasts.
                if( result.IsLockedOut )
                    return TypedResults.Json(
                            new OpenIddictResponse( )
                            {
                                Error = Errors.AccessDenied,
                                ErrorDescription = "The user is locked. Wait some time and try it again.",
                            },
                            statusCode: StatusCodes.Status401Unauthorized
                        );

                // A second factor is demanded only when the user has 2FA enabled and the client
                // has no two-factor remember-me cookie for that user.
                if( await signInManager.IsTwoFactorEnabledAsync( user ) && !await signInManager.IsTwoFactorClientRememberedAsync( user ) )
                {
                    // If both codes are sent, the authenticator code wins and the recovery code is
                    // ignored.
                    if( !string.IsNullOrEmpty( twoFactorCode ) )
                    {
                        // A wrong authenticator code downgrades result to Failed even when the
                        // password matched; the code is checked against the provider configured in
                        // the Identity token options.
                        if( !( await userManager.VerifyTwoFactorTokenAsync( user, signInManager.Options.Tokens.AuthenticatorTokenProvider, twoFactorCode ) ) )
                        {
                            result = SignInResult.Failed;
                            // With lockout supported, a wrong 2FA code also counts as a failed
                            // access, so guessing codes can lock the account just like guessing
                            // passwords.
                            if( userManager.SupportsUserLockout )
                            {
                                // A null from AccessFailedAsync is treated as success so that the
                                // lockout state is still re-read below.
                                IdentityResult identityResult = await userManager.AccessFailedAsync( user ) ?? IdentityResult.Success;
                                if( identityResult.Succeeded )
                                {
                                    // A lockout caused by this attempt turns result into
                                    // LockedOut, which is not Succeeded, so it ends in the generic
                                    // access_denied response below.
                                    if( await userManager.IsLockedOutAsync( user ) )
                                    {
                                        result = SignInResult.LockedOut;
                                    }
                                }
                            }
                        }
                    }
                    else if( !string.IsNullOrEmpty( twoFactorRecoveryCode ) )
                    {
                        // The recovery code is redeemed only when the password check succeeded, so
                        // a wrong password never uses up a recovery code; otherwise a failed
                        // IdentityResult is substituted.
                        IdentityResult identityResult = result.Succeeded ? await userManager.RedeemTwoFactorRecoveryCodeAsync( user, twoFactorRecoveryCode ) : IdentityResult.Failed( );
                        if( !identityResult.Succeeded )
                        {
                            result = SignInResult.Failed;
                        }
                    }
                    else
                    {
                        // This response is given before result is examined, so it does not depend
                        // on whether the password matched; "code_required" lets a client tell that
                        // it must prompt for a second factor.
                        return TypedResults.Json(
                                new OpenIddictResponse( )
                                {
                                    Error = "code_required",
                                    ErrorDescription = "Either 'two_factor_code' or 'two_factor_recovery_code' is required.",
                                },
                                statusCode: StatusCodes.Status401Unauthorized
                            );
                    }
                }

                // Every remaining failure, whether a bad password, a bad 2FA or recovery code, or
                // a lockout triggered during 2FA, maps to the same message.
                if( !result.Succeeded )
                    return TypedResults.Json(
                            new OpenIddictResponse( )
                            {
                                Error = Errors.AccessDenied,
                                ErrorDescription = "The username/password couple is invalid.",
                            },
                            statusCode: StatusCodes.Status401Unauthorized
                        );


                // The user id is taken from the user manager so it matches the key the session and
                // subject claim use elsewhere.
                string? userId = await userManager.GetUserIdAsync( user );
                string? clientIdParam = request.ClientId;
                // client_id is checked only after the credentials pass; from here the lookup
                // mirrors the client credentials branch.
                if( clientIdParam is null )
                    return TypedResults.Problem( "The client_id parameter cannot be found.", statusCode: StatusCodes.Status400BadRequest );

                object? application = await applicationManager.FindByClientIdAsync( clientIdParam, token );
                if( application is null )
                    throw new InvalidOperationException( "Invalid application." );

                string? applicationId = await applicationManager.GetIdAsync( application, token );
                if( applicationId is null )
                    throw new InvalidOperationException( "Invalid application id." );

                // A new session is opened per successful password login; the principal is then
                // built with the overload that receives the already loaded user and its user
                // manager, while the other grants pass the service provider.
                string? sessionId = await CreateSessionAsync( sessionManager, userId, applicationId, token: token );
                if( sessionId is null )
                    return TypedResults.Problem( "Error generating session", statusCode: StatusCodes.Status500InternalServerError );

                // Create the claims-based identity that will be used by OpenIddict to generate tokens.
                ClaimsPrincipal principal = await GenerateUserClaimsPrincipalAsync<TUser>( userId: userId, sessionId: sessionId,
                   clientId: request.ClientId, scopes: request.GetScopes( ), user, userManager, handlers: handlers );

                // Returning a SignInResult will ask OpenIddict to issue the appropriate access/identity tokens.
                return TypedResults.SignIn( principal, authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme );
            }

            // Grant types other than client credentials, authorization code, refresh token and
            // password reach this point and throw.
            throw new NotImplementedException( "The specified grant type is not implemented." );
    }
}
}
