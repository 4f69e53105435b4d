/*
 * Holds the settings types for an OpenIddict server setup and two custom sign-in handlers for that
 * server. OpenIdOptions gathers flow switches, certificates, token lifetimes, endpoint paths,
 * client registrations, configuration delegates and Quartz cleanup values. Its Set methods replace
 * a whole value and return the same instance, so calls can be chained. OpenIdEndpointOptions holds
 * the switches for which endpoints are turned off and which claim groups user info includes.
 * During sign-in, CustomAttachAuthorization creates an ad hoc authorization and puts its id on the
 * principal. CustomApplyTokenResponse writes the token response unless the request URI matches one
 * of the client's redirection endpoints.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.EntityFrameworkCore.Models;
using OpenIddict.Quartz;
using OpenIddict.Server;
using OpenIddict.Validation;
using Quartz;
using Dalrazo.Configuraciones.ConfiguracionesOdata;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.Abstractions.Constants;
using Dalrazo.OpenId.Abstractions.Descriptors;
using Dalrazo.OpenId.Abstractions.Dispatchers;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Primitives;
using Dalrazo.Services.OpenId.Validations;
using System.Security.Claims;
using static System.Net.Mime.MediaTypeNames;
using Dalrazo.OpenId.Abstractions.Controllers;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Routing;
using Dalrazo.AspNetCore.Http.Filters;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http;
using OpenIddict.Client.WebIntegration;
using Dalrazo.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication.BearerToken;

namespace Dalrazo.OpenId.Configurations;

public static partial class OpenIdExtensions
{

    /// <summary>
    /// Every Disable and Enable flag starts false, so each flow is on and both entry validations
    /// are off until set. The endpoint lists, lifetimes and Quartz values start with the defaults
    /// given on their properties.
    /// </summary>
    public class OpenIdOptions
    {

        public bool DisableQuartzJobs { get; set; }
        public Uri Issuer { get; set; }

        public bool DisablePasswordFlow { get; set; }

        public bool DisableClientCredentialsFlow { get; set; }

        public bool DisableAuthorizationCodeFlow { get; set; }

        public bool DisableRefreshTokenFlow { get; set; }

        public X509Certificate2 EncryptionCertificate { get; set; }

        public X509Certificate2 SigningCertificate { get; set; }

        public bool DisableAccessTokensEncryption { get; set; }

        public bool DisableDataProtection { get; set; }

        public bool EnableTokenEntryValidation { get; set; }
        public bool EnableAuthorizationEntryValidation { get; set; }

        /// <summary>
        /// These three delegates stay null until the matching Set method assigns them. A later Set
        /// call replaces the earlier delegate rather than combining with it.
        /// </summary>
        public Action<AuthorizationOptions> AuthorizationOptions { get; internal set; }
        public Action<AuthenticationOptions> AuthenticationOptions { get; internal set; }
        public Action<BearerTokenOptions> BearerTokenOptions { get; internal set; }
        /// <summary>
        /// Each endpoint list starts with one default path. A Set method swaps in its params array,
        /// which has a fixed size, so calling Add on the list afterwards throws
        /// NotSupportedException. A Set call with no arguments leaves an empty list.
        /// </summary>
        public IList<string> TokenEndpointUris { get; internal set; } = new List<string>() { "/oidc/token" };
        public IList<string> TokenIntrospectionEndpointUris { get; internal set; } = new List<string>() { "/oidc/token/introspect" };
        public IList<string> RevocationEndpointUris { get; internal set; } = new List<string>() { "/oidc/token/revoke" };
        public IList<string> AuthorizationEndpointUris { get; internal set; } = new List<string>() { "/oidc/authorize" };
        public IList<string> UserInfoEndpointUris { get; internal set; } = new List<string>() { "/oidc/userinfo" };
        /// <summary>
        /// The "{provider}" segment is a route placeholder, so one template covers the callback of
        /// every external login provider.
        /// </summary>
        public IList<string> RedirectionEndpointUris { get; internal set; } = new List<string>() { "/oidc/login/{provider}/callback" };
        public IList<string> EndSessionEndpointUris { get; internal set; } = new List<string>() { "/oidc/logout" };
        public IList<string> ConfigrationEndpointUris { get; internal set; } = new List<string>() { "/.well-known/openid-configuration"};
        public IList<string> JsonWebKeySetEndpointUris { get; internal set; } = new List<string>() { "/.well-known/jwks" };
        /// <summary>
        /// Defaults: authorization code 5 minutes, refresh token 30 days, access token 15 minutes,
        /// state token 5 minutes.
        /// </summary>
        public TimeSpan? AuthorizationCodeLifetime { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan? RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);
        public TimeSpan? AccesstokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
        public TimeSpan? StateTokenLifetime { get; set; } = TimeSpan.FromMinutes(5);
        public bool DisableTransportSecurityRequirement { get; set; }
        /// <summary>
        /// Starts as an empty array, so no external client registrations exist until
        /// SetClientRegistrations is called.
        /// </summary>
        public OpenIddictClientRegistration[] ClientRegistartions { get; internal set; } = new OpenIddictClientRegistration[0];
        /// <summary>
        /// Replaces the list rather than adding to it. After SetTokenEndpoints("/connect/token"),
        /// the default "/oidc/token" is no longer in the list.
        /// </summary>
        public OpenIdOptions SetTokenEndpoints(params string[] uris)
        {
            this.TokenEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetTokenIntrospectionEndpoints(params string[] uris)
        {
            this.TokenIntrospectionEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetRevocationEndpoints(params string[] uris)
        {
            this.RevocationEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetAuthorizationEndpoints(params string[] uris)
        {
            this.AuthorizationEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetUserInfoEndpoints(params string[] uris)
        {
            this.UserInfoEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetEndSessionEndpoints(params string[] uris)
        {
            this.EndSessionEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetJsonWebKeySetEndpoints(params string[] uris)
        {
            this.JsonWebKeySetEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetConfigurationEndpoints(params string[] uris)
        {
            this.ConfigrationEndpointUris = uris;
            return this;
        }
        public OpenIdOptions SetRedirectionEndpoints(params string[] uris)
        {
            this.RedirectionEndpointUris = uris;
            return this;
        }

        /// <summary>
        /// Replaces the whole registration array, so every provider has to be passed in a single
        /// call.
        /// </summary>
        public OpenIdOptions SetClientRegistrations(params OpenIddictClientRegistration[] providers)
        {
            this.ClientRegistartions = providers;
            return this;
        }
        /// <summary>
        /// Stores the delegate for later use and does not run it here.
        /// </summary>
        public OpenIdOptions SetAuthorization(Action<AuthorizationOptions> options)
        {
            this.AuthorizationOptions = options;
            return this;
        }
        public OpenIdOptions SetAuthentication(Action<AuthenticationOptions> options)
        {
            this.AuthenticationOptions = options;
            return this;
        }
        public OpenIdOptions SetBearerToken(Action<BearerTokenOptions> options)
        {
            this.BearerTokenOptions = options;
            return this;
        }
        /// <summary>
        /// Quartz defaults: 5-minute minimum lifespans for authorizations, tokens and sessions, and
        /// at most 3 refires.
        /// </summary>
        public TimeSpan QuartzMinimumAuthorizationLifespan { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan QuartzMinimumTokenLifespan { get; set; } = TimeSpan.FromMinutes(5);
        public int QuartzMaximumRefireCount { get; set; } = 3;
        public TimeSpan QuartzMinimumSessionLifespan { get; set; } = TimeSpan.FromMinutes(5);
    }
    /// <summary>
    /// Every switch defaults to false, so all endpoints are on and no Include group is in user info
    /// until enabled. OwnedProviderNames starts as an empty list.
    /// </summary>
    public class OpenIdEndpointOptions
    {
        public string Tag { get; set; }
        public string Prefix { get; set; }
        public bool DisableToken { get; set; }
        public bool DisableAuthorize { get; set; }
        public bool DisableConsent { get; set; }
        public bool DisableLogout { get; set; }
        public bool DisableUserInfo { get; set; }
        public bool DisableBackchannelLogout { get; set; }
        public bool DisableOauthLogin { get; set; }
        public bool DisableOauthLoginCallback { get; set; }
        public bool DisableUserCreation { get; set; }
        public bool DisableApplicationManagement { get; set; }
        public bool DisableScopeManagement { get; set; }
        public bool DisableSessionManagement { get; set; }
        public bool IncludeProfileInUserInfo { get; set; }
        public bool IncludeEmailInUserInfo { get; set; }
        public bool IncludePhoneInUserInfo { get; set; }
        public bool IncludeRolesInUserInfo { get; set; }
        public IList<string> OwnedProviderNames { get; set; } = new List<string>();
    }
    public sealed partial class CustomAttachAuthorization : IOpenIddictServerHandler<OpenIddictServerEvents.ProcessSignInContext>
    {
        public async ValueTask HandleAsync(OpenIddictServerEvents.ProcessSignInContext context)
        {
            // The check has to run first because the steps below read context.Principal and
            // context.Request.
            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // If no authorization code, device code or refresh token is generated,
            // no authorization needs to be created.
            if (!context.GenerateAuthorizationCode && !context.GenerateDeviceCode && !context.GenerateRefreshToken)
            {
                return;
            }

            // If an authorization was already attached to the token, no need to continue.
            if (!string.IsNullOrEmpty(context.Principal.GetAuthorizationId()))
            {
                return;
            }

            // FindFirstValue returns null when the principal has no session id claim. In that case
            // the descriptor's SessionId stays null.
            var sessionid = context.Principal.FindFirstValue(OpenIddictConstants.Claims.SessionId);
            // The descriptor copies the principal, its subject and its session id, marks the
            // authorization valid and ad hoc, and stamps it with the current UTC time.
            var descriptor = new OpenIdAuthorizationDescriptor
            {
                CreationDate = DateTimeOffset.UtcNow,
                Principal = context.Principal,
                Status = OpenIddictConstants.Statuses.Valid,
                Subject = context.Principal.GetClaim(OpenIddictConstants.Claims.Subject)!,
                Type = OpenIddictConstants.AuthorizationTypes.AdHoc,
                SessionId = sessionid,
            };

            // UnionWith merges the scopes into the descriptor's set, so a scope that appears twice
            // on the principal is stored once.
            descriptor.Scopes.UnionWith(context.Principal.GetScopes());

            // When a client_id can be inferred from the context principal,
            // the authorization is directly attached to the client application.
            if (!string.IsNullOrEmpty(context.Request.ClientId))
            {
                // If a client_id is given but no application matches it, sign-in fails with an
                // exception. The authorization is then never created.
                var application = await _applicationManager.FindByClientIdAsync(context.Request.ClientId)
                    ?? throw new InvalidOperationException(Resources.ID0017);

                // Stores the application's own identifier, not its client_id, on the descriptor.
                descriptor.ApplicationId = await _applicationManager.GetIdAsync(application);
            }

            // Store the authorization in the database and attach its unique identifier
            // as an additional claim to ensure even access/refresh token can be revoked.
            var authorization = await _authorizationManager.CreateAsync(descriptor)
                ?? throw new InvalidOperationException(Resources.ID0018);

            // The store's identifier, not the descriptor, is what goes on the principal and into
            // the log line.
            var identifier = await _authorizationManager.GetIdAsync(authorization);
            // Picks a log message by whether the request named a client, so the client_id is
            // logged only when there is one.
            if (string.IsNullOrEmpty(context.Request.ClientId))
            {
                context.Logger.LogInformation(Resources.ID6007, identifier);
            }
            else
            {
                context.Logger.LogInformation(Resources.ID6008, context.Request.ClientId, identifier);
            }
            // With the id on the principal, the early return above stops a second run of this
            // handler from creating a duplicate authorization.
            context.Principal.SetAuthorizationId(identifier);
        }
    }
    /// <summary>
    /// Wraps OpenIddict's built-in token-response handler and skips it for requests that land on a
    /// client redirection endpoint.
    /// </summary>
    public class CustomApplyTokenResponse : IOpenIddictServerHandler<OpenIddictServerEvents.ProcessSignInContext>
    {
        private readonly IOpenIddictServerDispatcher _dispatcher;
        private readonly IOptions<OpenIddictClientOptions> _options;

        public CustomApplyTokenResponse(
                    IOpenIddictServerDispatcher dispatcher,
                    IOptions<OpenIddictClientOptions> options)
        {
            // The dispatcher is checked for null. The options are stored without a check.
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            _options = options;
        }
        public async ValueTask HandleAsync(OpenIddictServerEvents.ProcessSignInContext context)
        {
            // When RequestUri is null, the endpoint match is skipped and the token response is
            // always applied.
            if(context.RequestUri != null)
            {
                if ((_options.Value.RedirectionEndpointUris.Any(uri =>
                {
                    // An absolute redirection URI is compared directly with the full request URI.
                    if (uri.IsAbsoluteUri)
                    {
                        return uri.Equals(context.RequestUri);
                    }
                    else
                    {
                        if (Uri.TryCreate(new Uri(context.RequestUri.GetLeftPart(UriPartial.Authority)), uri.OriginalString, out var requestUri))
                        {
                            return requestUri.Equals(context.RequestUri);
                        }
                        // If the relative path cannot be combined into a URI, it is treated as no
                        // match.
                        return false;
                    }
                })))
                {
                    // Returning here writes no token response for a matched redirection endpoint.
                    return;
                }
            }
            
            // A new built-in handler is made on each call with the injected dispatcher, and it
            // writes the token response for this sign-in.
            await new OpenIddictServerHandlers.Exchange.ApplyTokenResponse<OpenIddictServerEvents.ProcessSignInContext>(_dispatcher)
                .HandleAsync(context);
        }

    }
}
