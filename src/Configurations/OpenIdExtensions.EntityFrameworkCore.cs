/*
 * Registers and configures the OpenIddict core, server, client and validation stacks against an
 * Entity Framework Core context chosen by the caller, then sets up ASP.NET Core authorization,
 * authentication and a bearer-token scheme, all driven by one OpenIdOptions instance. In the core
 * section, the package's own managers, stores and caches are registered, and the matching
 * OpenIddict interfaces are re-registered to forward to them, so both interface families resolve
 * to one scoped object per request. Server and client read the same flow switches and
 * certificates, so turning a flow off removes it from both sides. A separate entry point registers
 * a delegate that configures OpenIdEndpointOptions.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Client;
using OpenIddict.Quartz;
using OpenIddict.Server.AspNetCore;
using OpenIddict.Validation.AspNetCore;
using Dalrazo.OpenId.Core.Managers;
using Dalrazo.OpenId.Core.Cache;
using Dalrazo.OpenId.Abstractions.Cache;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using Dalrazo.OpenId.EntityFrameworkCore.Stores;
using Dalrazo.OpenId.Quartz;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Client.OpenIddictClientEvents;

namespace Dalrazo.OpenId.Configurations
{
    public static partial class OpenIdExtensions
    {
        /// <summary>
        /// Every optional server feature is keyed off openIdOptions flags read once at registration
        /// time, so later changes to that object have no effect on lambdas that have already run.
        /// Configuration delegates such as Configure, AuthorizationOptions and BearerTokenOptions
        /// are captured and run later, when their options are built.
        /// </summary>
        private static IServiceCollection AddOpenIdCore<TContext>(this IServiceCollection services, OpenIdOptions openIdOptions)
            where TContext : DbContext
        {
            services.AddOpenIddict()
                .AddCore(options =>
                {
                    // Binds the OpenIddict EF Core stores to TContext and swaps the default entity
                    // types for the package's own, keyed by string. TContext must therefore map
                    // these entity types.
                    options.UseEntityFrameworkCore()
                        .UseDbContext<TContext>()
                        .ReplaceDefaultEntities<OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreScope, OpenIdEntityFrameworkCoreToken, string>();

                    // Each aggregate gets a custom manager and store, and authorizations, sessions
                    // and tokens also get a cache. All are scoped, so within one request scope the
                    // manager, its store and its cache share the same DbContext instance.
                    options.Services.AddScoped<IOpenIdApplicationManager, OpenIdApplicationManager<OpenIdEntityFrameworkCoreApplication>>();
                    options.Services.AddScoped<IOpenIdApplicationStore<OpenIdEntityFrameworkCoreApplication>, OpenIdEntityFrameworkCoreApplicationStore>();

                    options.Services.AddScoped<IOpenIdAuthorizationManager, OpenIdAuthorizationManager<OpenIdEntityFrameworkCoreAuthorization>>();
                    options.Services.AddScoped<IOpenIdAuthorizationStore<OpenIdEntityFrameworkCoreAuthorization>, OpenIdEntityFrameworkCoreAuthorizationStore>();
                    options.Services.AddScoped<IOpenIdAuthorizationCache<OpenIdEntityFrameworkCoreAuthorization>, OpenIdAuthorizationCache<OpenIdEntityFrameworkCoreAuthorization>>();

                    // Sessions have only the package's own interfaces, so no OpenIddict forwarding
                    // registration follows for them.
                    options.Services.AddScoped<IOpenIdSessionManager, OpenIdSessionManager<OpenIdEntityFrameworkCoreSession>>();
                    options.Services.AddScoped<IOpenIdSessionStore<OpenIdEntityFrameworkCoreSession>, OpenIdEntityFrameworkCoreSessionStore>();
                    options.Services.AddScoped<IOpenIdSessionCache<OpenIdEntityFrameworkCoreSession>, OpenIdSessionCache<OpenIdEntityFrameworkCoreSession>>();

                    options.Services.AddScoped<IOpenIdTokenManager, OpenIdTokenManager<OpenIdEntityFrameworkCoreToken>>();
                    options.Services.AddScoped<IOpenIdTokenStore<OpenIdEntityFrameworkCoreToken>, OpenIdEntityFrameworkCoreTokenStore>();
                    options.Services.AddScoped<IOpenIdTokenCache<OpenIdEntityFrameworkCoreToken>, OpenIdTokenCache<OpenIdEntityFrameworkCoreToken>>();

                    options.Services.AddScoped<IOpenIdScopeManager, OpenIdScopeManager<OpenIdEntityFrameworkCoreScope>>();
                    options.Services.AddScoped<IOpenIdScopeStore<OpenIdEntityFrameworkCoreScope>, OpenIdEntityFrameworkCoreScopeStore>();

                    // RemoveAll followed by a factory registration makes the forwarding entry the
                    // only one for the OpenIddict interface. Both single and enumerable resolution
                    // then return the custom implementation. Because the factory asks the same
                    // scope for the custom service, both interfaces yield the identical scoped
                    // instance.
                    services.RemoveAll<IOpenIddictApplicationManager>();
                    services.AddScoped<IOpenIddictApplicationManager>(p => p.GetRequiredService<IOpenIdApplicationManager>());

                    services.RemoveAll<IOpenIddictApplicationStore<OpenIdEntityFrameworkCoreApplication>>();
                    services.AddScoped<IOpenIddictApplicationStore<OpenIdEntityFrameworkCoreApplication>>(r => r.GetRequiredService<IOpenIdApplicationStore<OpenIdEntityFrameworkCoreApplication>>());

                    services.RemoveAll<IOpenIddictAuthorizationManager>();
                    services.AddScoped<IOpenIddictAuthorizationManager>(s => s.GetRequiredService<IOpenIdAuthorizationManager>());

                    services.RemoveAll<IOpenIddictAuthorizationStore<OpenIdEntityFrameworkCoreAuthorization>>();
                    services.AddScoped<IOpenIddictAuthorizationStore<OpenIdEntityFrameworkCoreAuthorization>>(@as => @as.GetRequiredService<IOpenIdAuthorizationStore<OpenIdEntityFrameworkCoreAuthorization>>());

                    services.RemoveAll<IOpenIddictAuthorizationCache<OpenIdEntityFrameworkCoreAuthorization>>();
                    services.AddScoped<IOpenIddictAuthorizationCache<OpenIdEntityFrameworkCoreAuthorization>>(by => by.GetRequiredService<IOpenIdAuthorizationCache<OpenIdEntityFrameworkCoreAuthorization>>());

                    services.RemoveAll<IOpenIddictTokenManager>();
                    services.AddScoped<IOpenIddictTokenManager>(@do => @do.GetRequiredService<IOpenIdTokenManager>());

                    services.RemoveAll<IOpenIddictTokenStore<OpenIdEntityFrameworkCoreToken>>();
                    services.AddScoped<IOpenIddictTokenStore<OpenIdEntityFrameworkCoreToken>>(id => id.GetRequiredService<IOpenIdTokenStore<OpenIdEntityFrameworkCoreToken>>());

                    services.RemoveAll<IOpenIddictTokenCache<OpenIdEntityFrameworkCoreToken>>();
                    services.AddScoped<IOpenIddictTokenCache<OpenIdEntityFrameworkCoreToken>>(@if => @if.GetRequiredService<IOpenIdTokenCache<OpenIdEntityFrameworkCoreToken>>());

                    services.RemoveAll<IOpenIddictScopeManager>();
                    services.AddScoped<IOpenIddictScopeManager>(@in => @in.GetRequiredService<IOpenIdScopeManager>());

                    services.RemoveAll<IOpenIddictScopeStore<OpenIdEntityFrameworkCoreScope>>();
                    services.AddScoped<IOpenIddictScopeStore<OpenIdEntityFrameworkCoreScope>>(@is => @is.GetRequiredService<IOpenIdScopeStore<OpenIdEntityFrameworkCoreScope>>());

                    // The Quartz cleanup jobs are registered only when they are not switched off.
                    // When they are switched off, expired entries are not pruned by this code.
                    if (!openIdOptions.DisableQuartzJobs)
                    {
                        // Two option types are configured here. The stock OpenIddict Quartz
                        // options take the authorization and token lifespans and the refire limit,
                        // while the package's own Quartz options take the session lifespan.
                        OpenIdQuartzExtensions.UseQuartz(options)
                            .Configure((OpenIddictQuartzOptions d) =>
                            {
                                d.MinimumAuthorizationLifespan = openIdOptions.QuartzMinimumAuthorizationLifespan;
                                d.MinimumTokenLifespan = openIdOptions.QuartzMinimumTokenLifespan;
                                d.MaximumRefireCount = openIdOptions.QuartzMaximumRefireCount;
                            })
                            .Configure((OpenIdQuartzOptions o) =>
                            {
                                o.MinimumSessionLifespan = openIdOptions.QuartzMinimumSessionLifespan;
                            });
                    }
                })
                .AddServer(options =>
                {
                    // A null Issuer leaves the issuer to the library's default handling rather
                    // than setting an empty value.
                    if (openIdOptions.Issuer != null)
                    {
                        options.SetIssuer(openIdOptions.Issuer);
                    }

                    // Each grant type is opt-out. With default false flags, password, client
                    // credentials, authorization code and refresh token flows are all allowed.
                    if (!openIdOptions.DisablePasswordFlow)
                    {
                        options.AllowPasswordFlow();
                    }

                    if (!openIdOptions.DisableClientCredentialsFlow)
                    {
                        options.AllowClientCredentialsFlow();
                    }

                    if (!openIdOptions.DisableAuthorizationCodeFlow)
                    {
                        options.AllowAuthorizationCodeFlow();
                    }

                    if (!openIdOptions.DisableRefreshTokenFlow)
                    {
                        options.AllowRefreshTokenFlow();
                    }

                    // An endpoint URI list is applied only when it has at least one entry. An
                    // empty list leaves that endpoint's setting exactly as the library has it.
                    if (openIdOptions.TokenEndpointUris.Count > 0)
                    {
                        options.SetTokenEndpointUris(openIdOptions.TokenEndpointUris.ToArray());
                    }

                    if (openIdOptions.TokenIntrospectionEndpointUris.Count > 0)
                    {
                        options.SetIntrospectionEndpointUris(openIdOptions.TokenIntrospectionEndpointUris.ToArray());
                    }

                    if (openIdOptions.RevocationEndpointUris.Count > 0)
                    {
                        options.SetRevocationEndpointUris(openIdOptions.RevocationEndpointUris.ToArray());
                    }

                    if (openIdOptions.AuthorizationEndpointUris.Count > 0)
                    {
                        options.SetAuthorizationEndpointUris(openIdOptions.AuthorizationEndpointUris.ToArray());
                    }

                    if (openIdOptions.UserInfoEndpointUris.Count > 0)
                    {
                        options.SetUserInfoEndpointUris(openIdOptions.UserInfoEndpointUris.ToArray());
                    }

                    if (openIdOptions.EndSessionEndpointUris.Count > 0)
                    {
                        options.SetEndSessionEndpointUris(openIdOptions.EndSessionEndpointUris.ToArray());
                    }

                    if (openIdOptions.JsonWebKeySetEndpointUris.Count > 0)
                    {
                        options.SetJsonWebKeySetEndpointUris(openIdOptions.JsonWebKeySetEndpointUris.ToArray());
                    }

                    if (openIdOptions.ConfigrationEndpointUris.Count > 0)
                    {
                        options.SetConfigurationEndpointUris(openIdOptions.ConfigrationEndpointUris.ToArray());
                    }

                    // These three lifetimes are applied unconditionally, so whatever openIdOptions
                    // holds, including its own defaults, overrides the library values.
                    options.SetAuthorizationCodeLifetime(openIdOptions.AuthorizationCodeLifetime);
                    options.SetRefreshTokenLifetime(openIdOptions.RefreshTokenLifetime);
                    options.SetAccessTokenLifetime(openIdOptions.AccesstokenLifetime);

                    // A null certificate falls back to a development certificate. The same
                    // fallback rule is repeated for the client below, so server and client pick
                    // their certificates the same way.
                    if (openIdOptions.EncryptionCertificate == null)
                    {
                        options.AddDevelopmentEncryptionCertificate();
                    }
                    else
                    {
                        options.AddEncryptionCertificate(openIdOptions.EncryptionCertificate);
                    }

                    if (openIdOptions.SigningCertificate == null)
                    {
                        options.AddDevelopmentSigningCertificate();
                    }
                    else
                    {
                        options.AddSigningCertificate(openIdOptions.SigningCertificate);
                    }

                    // When set, access tokens are only signed, not encrypted, so any party holding
                    // the signing key material can read their claims.
                    if (openIdOptions.DisableAccessTokensEncryption)
                    {
                        options.DisableAccessTokenEncryption();
                    }

                    // The userinfo endpoint is always passed through to application code, whatever
                    // the flow switches say.
                    var builder = options.UseAspNetCore()
                        .EnableUserInfoEndpointPassthrough();

                    if (openIdOptions.DisableTransportSecurityRequirement)
                    {
                        builder.DisableTransportSecurityRequirement();
                    }

                    // Authorization endpoint passthrough is tied to the authorization code flow,
                    // the only flow here that uses that endpoint.
                    if (!openIdOptions.DisableAuthorizationCodeFlow)
                    {
                        builder.EnableAuthorizationEndpointPassthrough();
                    }

                    // Token and end-session passthrough are enabled if at least one flow is on.
                    // For example, with all four Disable flags true the condition is false and
                    // neither passthrough is enabled; with only DisablePasswordFlow false it is
                    // true.
                    if (!openIdOptions.DisableRefreshTokenFlow ||
                        !openIdOptions.DisableClientCredentialsFlow ||
                        !openIdOptions.DisableAuthorizationCodeFlow ||
                        !openIdOptions.DisablePasswordFlow)
                    {
                        builder.EnableTokenEndpointPassthrough().EnableEndSessionEndpointPassthrough();
                    }

                    AllowSigninInRedirection(options);

                    // The same DisableDataProtection flag also drives the validation stack below,
                    // so the server and validation sides are switched on or off together.
                    if (!openIdOptions.DisableDataProtection)
                    {
                        options.UseDataProtection();
                    }

                    AddSessions(options);

                    HandleAuthorizationRedirections(options);
                })
                .AddClient(options =>
                {
                    // The client mirrors the server's flow switches one for one, so both sides
                    // always agree on which grant types exist.
                    if (!openIdOptions.DisablePasswordFlow)
                    {
                        options.AllowPasswordFlow();
                    }

                    if (!openIdOptions.DisableClientCredentialsFlow)
                    {
                        options.AllowClientCredentialsFlow();
                    }

                    if (!openIdOptions.DisableAuthorizationCodeFlow)
                    {
                        options.AllowAuthorizationCodeFlow();
                    }

                    if (!openIdOptions.DisableRefreshTokenFlow)
                    {
                        options.AllowRefreshTokenFlow();
                    }
                    
                    options.UseSystemNetHttp();

                    // Redirection URIs are only set when the list has entries. Each entry
                    // containing the literal "{provider}" is expanded once per client
                    // registration's ProviderName. For example, "callback/{provider}" with
                    // providers "alpha" and "beta" becomes "callback/alpha" and "callback/beta",
                    // while an entry without the placeholder is kept once as it is. With no
                    // registrations, a templated entry yields nothing.
                    if (openIdOptions.RedirectionEndpointUris.Count > 0)
                    {
                        var providers = openIdOptions.ClientRegistartions.Select(builder => builder.ProviderName).ToArray();

                        var redirectUris = openIdOptions.RedirectionEndpointUris
                            .SelectMany(uri =>
                            {
                                if (uri.Contains("{provider}"))
                                {
                                    return providers.Select(provider => uri.Replace("{provider}", provider));
                                }
                                else
                                {
                                    return new[] { uri };
                                }
                            })
                            .ToArray();

                        options.SetRedirectionEndpointUris(redirectUris);
                    }

                    // The state token lifetime is always applied from openIdOptions, even when it
                    // holds its default value.
                    options.SetStateTokenLifetime(openIdOptions.StateTokenLifetime);

                    var builder = options.UseAspNetCore();

                    if (openIdOptions.DisableTransportSecurityRequirement)
                    {
                        builder.DisableTransportSecurityRequirement();
                    }

                    // Redirection endpoint passthrough is always enabled, so application code
                    // handles the callback after the library has processed it.
                    builder.EnableRedirectionEndpointPassthrough();

                    if (openIdOptions.EncryptionCertificate == null)
                    {
                        options.AddDevelopmentEncryptionCertificate();
                    }
                    else
                    {
                        options.AddEncryptionCertificate(openIdOptions.EncryptionCertificate);
                    }

                    if (openIdOptions.SigningCertificate == null)
                    {
                        options.AddDevelopmentSigningCertificate();
                    }
                    else
                    {
                        options.AddSigningCertificate(openIdOptions.SigningCertificate);
                    }

                    // Registrations are added in list order. The same list also supplied the
                    // provider names used in the redirect URI expansion above.
                    foreach (var registration in openIdOptions.ClientRegistartions)
                    {
                        options.AddRegistration(registration);
                    }

                    options.UseWebProviders();

                    AllowDifferentRedirection(options);

                    HandleAuthorizationRedirections(options);
                })
                .AddValidation(options =>
                {
                    // Tokens are validated against the server configured in this same application,
                    // so the validation stack depends on the server registration above.
                    options.UseLocalServer();
                    options.UseAspNetCore();

                    if (!openIdOptions.DisableDataProtection)
                    {
                        options.UseDataProtection();
                    }

                    // Setting these claim types makes ClaimsPrincipal.Identity.Name and IsInRole
                    // read the OpenID Connect "name" and "role" claims instead of the framework's
                    // default claim URIs.
                    options.Configure(valOptions =>
                    {
                        valOptions.TokenValidationParameters.NameClaimType = Claims.Name;
                        valOptions.TokenValidationParameters.RoleClaimType = Claims.Role;
                    });

                    // Entry validation is opt-in. When enabled, each request also checks that the
                    // token, or its authorization, still exists and is valid in the store, which
                    // costs a database lookup per request.
                    if (openIdOptions.EnableTokenEntryValidation)
                    {
                        options.EnableTokenEntryValidation();
                    }

                    if (openIdOptions.EnableAuthorizationEntryValidation)
                    {
                        options.EnableAuthorizationEntryValidation();
                    }
                });

            // The caller's authorization delegate is the only configuration applied here, and it
            // runs only when one was supplied.
            services.AddAuthorization(options =>
            {
                if (openIdOptions.AuthorizationOptions != null)
                {
                    openIdOptions.AuthorizationOptions.Invoke(options);
                }
            })
            .AddAuthentication(options =>
            {
                // The validation scheme is set as the default before the caller's delegate runs,
                // so a supplied AuthenticationOptions delegate can override these defaults.
                options.DefaultScheme = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
                options.DefaultAuthenticateScheme = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;

                if (openIdOptions.AuthenticationOptions != null)
                {
                    openIdOptions.AuthenticationOptions.Invoke(options);
                }
            })
            .AddBearerToken(IdentityConstants.BearerScheme, options =>
            {
                // The Identity bearer scheme issues nothing itself: sign-in is forwarded to the
                // OpenIddict server scheme, and authenticate, challenge and forbid go to the
                // validation scheme. Code that signs in with IdentityConstants.BearerScheme
                // therefore produces OpenIddict responses. The caller's delegate runs after these
                // assignments and can replace them.
                options.ForwardSignIn = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme;
                options.ForwardAuthenticate = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
                options.ForwardChallenge = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;
                options.ForwardForbid = OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme;                

                if (openIdOptions.BearerTokenOptions != null)
                {
                    openIdOptions.BearerTokenOptions.Invoke(options);
                }
            });


            return services;
        }
    }


    public static partial class OpenIdExtensions
    {
        public sealed partial class CustomProcessQueryRequest : IOpenIddictClientHandler<ApplyAuthorizationRequestContext>
        {
            /// <summary>
            /// The JSON serializer options are resolved from dependency injection when the handler
            /// is constructed and kept for the handler's lifetime.
            /// </summary>
            private readonly IOptions<JsonSerializerOptions> _options;

            /// <summary>
            /// The constructor only stores the options wrapper; the options value itself is read
            /// later through _options.Value.
            /// </summary>
            public CustomProcessQueryRequest(IOptions<JsonSerializerOptions> options)
            {
                _options = options;
            }
        }

    }


    public static partial class OpenIdExtensions
    {
        /// <summary>
        /// Only services is checked for null here. setupAction is passed straight to Configure,
        /// which queues it to run when OpenIdEndpointOptions is first built.
        /// </summary>
        public static IServiceCollection ConfigureOpenIdApiEndpoints(
            this IServiceCollection services,
            Action<OpenIdEndpointOptions> setupAction)
        {
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            // Calling this more than once queues each delegate, and they run in registration order
            // against the same options instance, so later delegates can overwrite earlier
            // settings.
            services.Configure(setupAction);

            return services;
        }
    }
}
