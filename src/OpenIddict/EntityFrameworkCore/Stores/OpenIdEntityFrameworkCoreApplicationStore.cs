using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.Utilidades;
namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores
{
    /// <summary>
    /// Provides Entity Framework Core stores for OpenIddict entities.
    /// </summary>
    public class OpenIdEntityFrameworkCoreApplicationStore<TUser>
        : IOpenIdApplicationStore<Application<TUser>> where TUser : User<TUser>
    {
        public OpenIdEntityFrameworkCoreApplicationStore(IBrokerBaseDeDatos<TUser> baseDeDatos, Bd.Servicios.IUnidadDeTrabajo unidadDeTrabajo)
        {
            BaseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
            // UnidadDeTrabajo is used only by DeleteAsync, which runs all of its deletes inside
            // it.
            UnidadDeTrabajo = unidadDeTrabajo;
        }

        /// <summary>
        /// Gets the database context associated with the current store.
        /// </summary>
        protected IBrokerBaseDeDatos<TUser> BaseDeDatos { get; }
        public Bd.Servicios.IUnidadDeTrabajo UnidadDeTrabajo { get; }

        /// <summary>
        /// Determines the number of applications that exist in the database.
        /// </summary>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The number of applications that exist in the database.</returns>
        public virtual async ValueTask<long> CountAsync(CancellationToken cancellationToken)
            => await BaseDeDatos.Applications.AsNoTracking().LongCountAsync(cancellationToken);

        /// <summary>
        /// Determines the number of applications that match the specified query.
        /// </summary>
        /// <typeparam name="TResult">The result type.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The number of applications that match the specified query.</returns>
        public virtual async ValueTask<long> CountAsync<TResult>(Func<IQueryable<Application<TUser>>, IQueryable<TResult>> query, CancellationToken cancellationToken)
        {
            if (query is null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            // The caller's query is composed onto an untracked source, and the count runs as a
            // LongCountAsync over the composed query.
            return await query(BaseDeDatos.Applications.AsNoTracking()).LongCountAsync(cancellationToken);
        }

        /// <summary>
        /// Creates a new application.
        /// </summary>
        /// <param name="application">The application to create.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
        public virtual async ValueTask CreateAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            await BaseDeDatos.InsertApplicationAsync(application, cancellationToken);
        }

        /// <summary>
        /// Removes an existing application.
        /// </summary>
        /// <param name="application">The application to delete.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
        public virtual async ValueTask DeleteAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // All of the deletion runs inside the one delegate handed to
            // UnidadDeTrabajo.EjecutaAsync. The deletes are issued in this order: each
            // authorization's tokens, then that authorization, then the application's tokens that
            // have no authorization, and the application last. Children always go before the row
            // they point to, so no delete targets a row that another row still references.
            await UnidadDeTrabajo.EjecutaAsync(async () =>
            {
            // Include loads each authorization's tokens in the same query. Without it the inner
            // loop would find no tokens, and the authorization would be deleted while its tokens
            // stayed behind. Only authorizations whose ApplicationId equals this application's Id
            // are picked up.
            var authorizations = await BaseDeDatos.Authorizations.Include(authorization => authorization.Tokens)
                .Where(authorization => authorization.ApplicationId.Equals(application.Id))
                .ToListAsync(cancellationToken);

            foreach (var authorization in authorizations)
            {
                foreach (var token in authorization.Tokens)
                {
                    // A token is removed before its owning authorization, so no token is left
                    // pointing at a deleted authorization.
                    await BaseDeDatos.DeleteTokenAsync(token);
                }

                await BaseDeDatos.DeleteAuthorizationAsync(authorization);
            }

            // Remove all tokens associated with the application.
            var tokens = await BaseDeDatos.Tokens.Where(token => token.Authorization == null && token.ApplicationId.Equals(application.Id))
                .ToListAsync(cancellationToken);
            // Only tokens with no authorization remain at this point. Tokens tied to one of this
            // application's authorizations were already deleted in the loop above, so the filter
            // on a null Authorization keeps any token from being deleted twice.
            foreach (var token in tokens)
            {
                await BaseDeDatos.DeleteTokenAsync(token);
            }

            // The application goes last, after every authorization and token that names it has
            // been removed.
            await BaseDeDatos.DeleteApplicationAsync(application);
            });
        }

        /// <summary>
        /// Retrieves an application using its client identifier.
        /// </summary>
        /// <param name="identifier">The client identifier associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the application or <see langword="null"/> if it wasn't found.
        /// </returns>
        public virtual async ValueTask<Application<TUser>?> FindByClientIdAsync(string identifier, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException(Resources.ID0195, nameof(identifier));
            }

            // AsNoTracking means the returned application is not tracked by the context; editing
            // it does not mark it modified. Changes are saved through UpdateAsync. An empty or
            // null client id throws rather than returning null. When no application matches, the
            // result is null.
            return await BaseDeDatos.Applications.AsNoTracking().Where(application => application.ClientId == identifier).FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Retrieves an application using its unique identifier.
        /// </summary>
        /// <param name="identifier">The unique identifier associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The application corresponding to the identifier.</returns>
        public virtual async ValueTask<Application<TUser>?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException(Resources.ID0195, nameof(identifier));
            }

            var key = identifier;

            // A missing application yields null, while an empty or null identifier throws
            // ArgumentException.
            return await BaseDeDatos.Applications.AsNoTracking().Where(application => application.Id.Equals(key)).FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Retrieves all the applications associated with the specified post_logout_redirect_uri.
        /// </summary>
        /// <param name="uri">The post_logout_redirect_uri associated with the applications.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The applications corresponding to the specified post_logout_redirect_uri.</returns>
        public virtual IAsyncEnumerable<Application<TUser>> FindByPostLogoutRedirectUriAsync([StringSyntax(StringSyntaxAttribute.Uri)] string uri, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentException(Resources.ID0143, nameof(uri));
            }

            // The argument check sits outside the local iterator. An empty or null uri therefore
            // throws as soon as this method is called, not later when enumeration begins. Moving
            // the check into ExecuteAsync would defer the exception to the first MoveNextAsync.
            return ExecuteAsync(cancellationToken);

            async IAsyncEnumerable<Application<TUser>> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
            {
                // This Where only narrows the candidates inside the database. The match the
                // provider applies to Contains on this column is not relied on; the ordinal check
                // below decides what is yielded.
                var applications = BaseDeDatos.Applications.AsNoTracking()
                    .Where(application => application.PostLogoutRedirectUris!.Contains(uri))
                    .AsAsyncEnumerable();

                await foreach (var application in applications)
                {
                    var uris = await GetPostLogoutRedirectUrisAsync(application, cancellationToken);
                    // Only an exact, case-sensitive match against one of the stored post-logout
                    // URIs is yielded. A candidate that the database filter let through but that
                    // differs in case or matches only in part is dropped here.
                    if (uris.Contains(uri, StringComparer.Ordinal))
                    {
                        yield return application;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves all the applications associated with the specified redirect_uri.
        /// </summary>
        /// <param name="uri">The redirect_uri associated with the applications.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The applications corresponding to the specified redirect_uri.</returns>
        public virtual IAsyncEnumerable<Application<TUser>> FindByRedirectUriAsync([StringSyntax(StringSyntaxAttribute.Uri)] string uri, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentException(Resources.ID0143, nameof(uri));
            }

            // The uri is validated at call time, before the deferred query exists, because the
            // check sits outside the iterator.
            return ExecuteAsync(cancellationToken);

            async IAsyncEnumerable<Application<TUser>> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
            {
                // As with post-logout URIs, the database filter only narrows the candidates. The
                // ordinal comparison below is what decides a match.
                var applications = BaseDeDatos.Applications.AsNoTracking()
                    .Where(application => application.RedirectUris!.Contains(uri))
                    .AsAsyncEnumerable();

                await foreach (var application in applications)
                {
                    var uris = await GetRedirectUrisAsync(application, cancellationToken);
                    // Only an exact, case-sensitive match against one of the stored redirect URIs
                    // is yielded, whatever the database filter let through.
                    if (uris.Contains(uri, StringComparer.Ordinal))
                    {
                        yield return application;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the application type associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the application type associated with the given application.
        /// </returns>
        public virtual ValueTask<string?> GetApplicationTypeAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return new ValueTask<string?>(application.ApplicationType.ValorEnum());
        }

        /// <summary>
        /// Executes the specified query.
        /// </summary>
        /// <typeparam name="TState">The state type.</typeparam>
        /// <typeparam name="TResult">The result type.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="state">The optional state.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>The results returned by executing the specified query.</returns>
        public virtual async ValueTask<TResult?> GetAsync<TState, TResult>(
            Func<IQueryable<Application<TUser>>, TState, IQueryable<TResult>> query,
            TState state, CancellationToken cancellationToken)
        {
            if (query is null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            // Only the first row of the caller's query is returned. When the query yields nothing,
            // the result is the default of TResult.
            return await query(BaseDeDatos.Applications.AsNoTracking(), state).FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Retrieves the client identifier associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the client identifier associated with the application.
        /// </returns>
        public virtual ValueTask<string?> GetClientIdAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return new ValueTask<string?>(application.ClientId);
        }

        /// <summary>
        /// Retrieves the client secret associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the client secret associated with the application.
        /// </returns>
        public virtual ValueTask<string?> GetClientSecretAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return new ValueTask<string?>(application.ClientSecretHash);
        }

        /// <summary>
        /// Retrieves the client type associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the client type associated with the application.
        /// </returns>
        public virtual ValueTask<string?> GetClientTypeAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return new ValueTask<string?>(application.ClientType.ValorEnum());
        }

        /// <summary>
        /// Retrieves the consent type associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the consent type associated with the application.
        /// </returns>
        public virtual ValueTask<string?> GetConsentTypeAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            string? Type;
            // The consent type is derived from ApplicationType and never read from a stored field.
            // NonAutonomous maps to "explicit" and OwnedNonAutonomous to "implicit"; the three
            // remaining types map to null. An enum value with no case here throws
            // NotImplementedException.
            switch (application.ApplicationType)
            {
                case ApplicationType.MainFront:
                    Type = null;
                    break;
                case ApplicationType.Autonomous:
                    Type = null;
                    break;
                case ApplicationType.NonAutonomous:
                    Type = "explicit";
                    break;
                case ApplicationType.OwnedAutonomous:
                    Type = null;
                    break;
                case ApplicationType.OwnedNonAutonomous:
                    Type = "implicit";
                    break;
                default:
                    throw new NotImplementedException($"Tipo de aplicación {application.ApplicationType} no soportado");
            }

            return new ValueTask<string?>(Type);
        }

        /// <summary>
        /// Retrieves the display name associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the display name associated with the application.
        /// </returns>
        public virtual ValueTask<string?> GetDisplayNameAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return new ValueTask<string?>(application.DisplayName);
        }

        /// <summary>
        /// Retrieves the localized display names associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the localized display names associated with the application.
        /// </returns>
        public virtual ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(Application<TUser> application, CancellationToken cancellationToken)
            => new ValueTask<ImmutableDictionary<CultureInfo, string>>(ImmutableDictionary.Create<CultureInfo, string>());

        /// <summary>
        /// Retrieves the unique identifier associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the unique identifier associated with the application.
        /// </returns>
        public virtual ValueTask<string> GetIdAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // The null-forgiving operator only silences the compiler. If Id is null at run time,
            // null is returned despite the non-nullable result type.
            return new ValueTask<string>(application.Id!);
        }

        /// <summary>
        /// Retrieves the <see cref="OpenIddict.Abstractions.OpenIddictApplicationModel.JsonWebKeySet"/>
        /// associated with the specified application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the <see cref="OpenIddict.Abstractions.OpenIddictApplicationModel.JsonWebKeySet"/>
        /// associated with the specified application.
        /// </returns>
        public virtual ValueTask<JsonWebKeySet?> GetJsonWebKeySetAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (application.JsonWebKeySet is null)
            {
                return new ValueTask<JsonWebKeySet?>((JsonWebKeySet?)null);
            }

            return new ValueTask<JsonWebKeySet?>(application.JsonWebKeySet);
        }

        /// <summary>
        /// Retrieves the permissions associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the permissions associated with the application.
        /// </returns>
        public virtual async ValueTask<ImmutableArray<string>> GetPermissionsAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // An application without an owning user gets an empty permission list. That list has
            // no endpoints, grants or response types either, not just no scopes, so such an
            // application is allowed nothing.
            if (application.UserId is null)
            {
                return ImmutableArray.Create<string>();
            }

            // The scopes come from two places: those granted directly to the owning user, and
            // those granted to any role the user holds. Union merges the two lists, so a scope
            // reached both ways appears once. For example, scope "api" granted directly and also
            // through a role yields a single "api".
            var userScopes = await BaseDeDatos.UserScopes
                    .Where(s => s.UserId == application.UserId)
                    .Select(s => s.ScopeId)
                .Union(BaseDeDatos.UserRoles
                    .Where(r => r.UserId == application.UserId)
                    .SelectMany(r => r.Role.Scopes)
                    .Select(s => s.ScopeId))
                .Distinct()
                .ToListAsync(cancellationToken);

            // Each scope id gets the OpenIddict scope permission prefix "scp:"; for example "api"
            // becomes "scp:api".
            var scopes = userScopes.Select(s => "scp:" + s).ToList();

            var endpoints = new List<string>();

            // This switch, the grant switch and the response-type switch below must cover the same
            // ApplicationType values, as must GetConsentTypeAsync. A new enum value without a case
            // in each of them makes this method throw NotImplementedException for applications of
            // that type. Only NonAutonomous and OwnedNonAutonomous get the authorization endpoint.
            switch (application.ApplicationType)
            {
                case ApplicationType.MainFront:
                    endpoints = new List<string>() {
                        "ept:token",
                        "ept:introspection",
                        "ept:revocation",
                        "ept:end_session",
                    };
                    break;
                case ApplicationType.Autonomous:
                    endpoints = new List<string>() {
                        "ept:token",
                        "ept:introspection",
                        "ept:revocation",
                        "ept:end_session",
                    };
                    break;
                case ApplicationType.NonAutonomous:
                    endpoints = new List<string>() {
                        "ept:authorization",
                        "ept:token",
                        "ept:introspection",
                        "ept:revocation",
                        "ept:end_session",
                    };
                    break;
                case ApplicationType.OwnedAutonomous:
                    endpoints = new List<string>() {
                        "ept:token",
                        "ept:introspection",
                        "ept:revocation",
                        "ept:end_session",
                    };
                    break;
                case ApplicationType.OwnedNonAutonomous:
                    endpoints = new List<string>() {
                        "ept:authorization",
                        "ept:token",
                        "ept:introspection",
                        "ept:revocation",
                        "ept:end_session",
                    };
                    break;
                default:
                    throw new NotImplementedException($"Tipo de aplicación {application.ApplicationType} no soportado");
            }

            var Grants = new List<string>();

            // Only MainFront gets the password grant. Only OwnedAutonomous gets
            // personated_client_credentials. The two non-autonomous types get authorization_code,
            // and every type gets refresh_token.
            switch (application.ApplicationType)
            {
                case ApplicationType.MainFront:
                    Grants = new List<string>() {
                        "gt:password",
                        "gt:client_credentials",
                        "gt:refresh_token",
                    };
                    break;
                case ApplicationType.Autonomous:
                    Grants = new List<string>() {
                        "gt:client_credentials",
                        "gt:refresh_token",
                    };
                    break;
                case ApplicationType.NonAutonomous:
                    Grants = new List<string>() {
                        "gt:authorization_code",
                        "gt:refresh_token",
                    };
                    break;
                case ApplicationType.OwnedAutonomous:
                    Grants = new List<string>() {
                        "gt:client_credentials",
                        "gt:personated_client_credentials",
                        "gt:refresh_token",
                    };
                    break;
                case ApplicationType.OwnedNonAutonomous:
                    Grants = new List<string>() {
                        "gt:authorization_code",
                        "gt:refresh_token",
                    };
                    break;
                default:
                    throw new NotImplementedException($"Tipo de aplicación {application.ApplicationType} no soportado");
            }

            var ResponseTypes = new List<string>();

            // The "code" response type is given only to the two types that also have the
            // authorization endpoint and the authorization_code grant. The other three types get
            // no response-type permission at all.
            switch (application.ApplicationType)
            {
                case ApplicationType.MainFront:
                    ResponseTypes = new List<string>() {
                    };
                    break;
                case ApplicationType.Autonomous:
                    ResponseTypes = new List<string>() {
                    };
                    break;
                case ApplicationType.NonAutonomous:
                    ResponseTypes = new List<string>() {
                        "rst:code",
                    };
                    break;
                case ApplicationType.OwnedAutonomous:
                    ResponseTypes = new List<string>() {
                    };
                    break;
                case ApplicationType.OwnedNonAutonomous:
                    ResponseTypes = new List<string>() {
                        "rst:code",
                    };
                    break;
                default:
                    throw new NotImplementedException($"Tipo de aplicación {application.ApplicationType} no soportado");
            }

            // The result lists endpoints, then grants, then scopes, then response types. For a
            // NonAutonomous application whose user holds scope "api" it is: ept:authorization,
            // ept:token, ept:introspection, ept:revocation, ept:end_session,
            // gt:authorization_code, gt:refresh_token, scp:api, rst:code. Nothing is stored; the
            // list is rebuilt from ApplicationType and the user's scopes on every call.
            return ImmutableArray.CreateRange(endpoints.Concat(Grants).Concat(scopes).Concat(ResponseTypes));
        }

        /// <summary>
        /// Retrieves the logout callback URLs associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the post_logout_redirect_uri associated with the application.
        /// </returns>
        public virtual ValueTask<ImmutableArray<string>> GetPostLogoutRedirectUrisAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (application.PostLogoutRedirectUris is null)
            {
                return new ValueTask<ImmutableArray<string>>(ImmutableArray.Create<string>());
            }

            return new ValueTask<ImmutableArray<string>>(ImmutableArray.CreateRange(application.PostLogoutRedirectUris));
        }

        /// <summary>
        /// Retrieves the additional properties associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the additional properties associated with the application.
        /// </returns>
        public virtual ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (application.Properties is null)
            {
                return new ValueTask<ImmutableDictionary<string, JsonElement>>(ImmutableDictionary.Create<string, JsonElement>());
            }

            return new ValueTask<ImmutableDictionary<string, JsonElement>>(ImmutableDictionary.CreateRange(application.Properties));
        }

        /// <summary>
        /// Retrieves the callback URLs associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the redirect_uri associated with the application.
        /// </returns>
        public virtual ValueTask<ImmutableArray<string>> GetRedirectUrisAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (application.RedirectUris is null)
            {
                return new ValueTask<ImmutableArray<string>>(ImmutableArray.Create<string>());
            }

            return new ValueTask<ImmutableArray<string>>(ImmutableArray.CreateRange(application.RedirectUris));
        }

        /// <summary>
        /// Retrieves the requirements associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the requirements associated with the application.
        /// </returns>
        public virtual ValueTask<ImmutableArray<string>> GetRequirementsAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (application.Requirements is null)
            {
                return new ValueTask<ImmutableArray<string>>(ImmutableArray.Create<string>());
            }

            return new ValueTask<ImmutableArray<string>>(ImmutableArray.CreateRange(application.Requirements));
        }

        /// <summary>
        /// Retrieves the settings associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns the settings associated with the application.
        /// </returns>
        public virtual ValueTask<ImmutableDictionary<string, string?>> GetSettingsAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (application.Settings is null)
            {
                return new ValueTask<ImmutableDictionary<string, string?>>(ImmutableDictionary.Create<string, string?>());
            }

            return new ValueTask<ImmutableDictionary<string, string?>>(ImmutableDictionary.CreateRange(application.Settings));
        }

        /// <summary>
        /// Instantiates a new application.
        /// </summary>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation,
        /// whose result returns a new application instance.
        /// </returns>
        public virtual ValueTask<Application<TUser>> InstantiateAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Activator.CreateInstance needs an accessible parameterless constructor. A
                // MemberAccessException is not thrown from here but returned as a faulted
                // ValueTask holding an InvalidOperationException, with the original exception kept
                // as its inner exception, so the caller sees the failure when it awaits.
                return new ValueTask<Application<TUser>>(System.Activator.CreateInstance<Application<TUser>>());
            }

            catch (MemberAccessException exception)
            {
                return new ValueTask<Application<TUser>>(Task.FromException<Application<TUser>>(
                    new InvalidOperationException(Resources.ID0240, exception)));
            }
        }

        /// <summary>
        /// Executes the specified query and returns all the corresponding elements.
        /// </summary>
        /// <param name="count">The number of results to return.</param>
        /// <param name="offset">The number of results to skip.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>All the elements returned when executing the specified query.</returns>
        public virtual async IAsyncEnumerable<Application<TUser>> ListAsync(int? count, int? offset, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Rows are ordered by Id before Skip and Take, so pages follow one fixed order from
            // call to call. Skip is applied before Take: an offset of 20 and a count of 10 yield
            // the 21st to 30th applications by Id. A null offset skips nothing, and a null count
            // returns every remaining row.
            var query = BaseDeDatos.Applications.AsNoTracking().OrderBy(application => application.Id)
                .AsQueryable();

            if (offset.HasValue)
            {
                query = query.Skip(offset.Value);
            }

            if (count.HasValue)
            {
                query = query.Take(count.Value);
            }


            // The page is read whole before it is handed out, so callers can run other queries on
            // the same connection while they go through it.
            foreach (var application in await query.ToListAsync(cancellationToken))
            {
                yield return application;
            }
        }

        /// <summary>
        /// Executes the specified query and returns all the corresponding elements.
        /// </summary>
        /// <typeparam name="TState">The state type.</typeparam>
        /// <typeparam name="TResult">The result type.</typeparam>
        /// <param name="query">The query to execute.</param>
        /// <param name="state">The optional state.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>All the elements returned when executing the specified query.</returns>
        public virtual IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
            Func<IQueryable<Application<TUser>>, TState, IQueryable<TResult>> query, TState state,
            CancellationToken cancellationToken)
        {
            if (query is null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            // The query delegate is checked at call time, outside the iterator, so a null query
            // throws before any enumeration starts.
            return ExecuteAsync(cancellationToken);

            async IAsyncEnumerable<TResult> ExecuteAsync([EnumeratorCancellation] CancellationToken cancellationToken)
            {
                await foreach (var element in query(BaseDeDatos.Applications.AsNoTracking(), state).AsAsyncEnumerable())
                {
                    yield return element;
                }
            }
        }

        /// <summary>
        /// Sets the application type associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="type">The application type associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
        public virtual ValueTask SetApplicationTypeAsync(Application<TUser> application, string? type, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // A null type is rejected with ArgumentException, so this setter cannot clear
            // ApplicationType. Any non-null string is handed to MapeaEnum as it stands.
            application.ApplicationType = (type ?? throw new ArgumentException("Invalid type")).MapeaEnum<ApplicationType>();

            return default;
        }

        /// <summary>
        /// Sets the client identifier associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="identifier">The client identifier associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetClientIdAsync(Application<TUser> application, string? identifier, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            application.ClientId = identifier;

            return default;
        }

        /// <summary>
        /// Sets the client secret associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="secret">The client secret associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetClientSecretAsync(Application<TUser> application, string? secret, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // The value is stored in ClientSecretHash exactly as received, and
            // GetClientSecretAsync returns it unchanged.
            application.ClientSecretHash = secret;

            return default;
        }

        /// <summary>
        /// Sets the client type associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="type">The client type associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
        public virtual ValueTask SetClientTypeAsync(Application<TUser> application, string? type, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // A null client type is rejected in the same way, so ClientType cannot be cleared
            // through this setter.
            application.ClientType = (type ?? throw new ArgumentException("Invalid type")).MapeaEnum<ClientType>();

            return default;
        }

        /// <summary>
        /// Sets the consent type associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="type">The consent type associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetConsentTypeAsync(Application<TUser> application, string? type, CancellationToken cancellationToken)
        {
            // The consent type always comes from ApplicationType, so this setter throws
            // InvalidOperationException on every call. To change an application's consent type,
            // change its ApplicationType.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Sets the display name associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="name">The display name associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetDisplayNameAsync(Application<TUser> application, string? name, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            application.DisplayName = name;

            return default;
        }

        /// <summary>
        /// Sets the localized display names associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="names">The localized display names associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetDisplayNamesAsync(Application<TUser> application, ImmutableDictionary<CultureInfo, string>? names, CancellationToken cancellationToken)
            => default;

        /// <summary>
        /// Sets the <see cref="OpenIddict.Abstractions.OpenIddictApplicationModel.JsonWebKeySet"/> associated
        /// with the specified application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="set">The <see cref="JsonWebKeySet"/>.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetJsonWebKeySetAsync(Application<TUser> application, JsonWebKeySet? set, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            application.JsonWebKeySet = set;

            return default;
        }

        /// <summary>
        /// Sets the permissions associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="permissions">The permissions associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetPermissionsAsync(Application<TUser> application, ImmutableArray<string> permissions, CancellationToken cancellationToken)
        {
            // Permissions are computed in GetPermissionsAsync from ApplicationType and the owner's
            // scopes, so this setter throws InvalidOperationException on every call. Change them
            // through ApplicationType or through the user's scopes and roles.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Sets the logout callback URLs associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="uris">The post_logout_redirect_uri associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetPostLogoutRedirectUrisAsync(Application<TUser> application, ImmutableArray<string> uris, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // An empty or default array is stored as null. GetPostLogoutRedirectUrisAsync turns
            // null back into an empty array, so an empty list and an unset one read the same.
            if (uris.IsDefaultOrEmpty)
            {
                application.PostLogoutRedirectUris = null;
                return default;
            }

            application.PostLogoutRedirectUris = uris.ToArray();

            return default;
        }

        /// <summary>
        /// Sets the additional properties associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="properties">The additional properties associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetPropertiesAsync(Application<TUser> application, ImmutableDictionary<string, JsonElement>? properties, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // A null or empty dictionary is stored as null, and GetPropertiesAsync returns an
            // empty dictionary for null.
            if (properties is null || properties.Count == 0)
            {
                application.Properties = null;
                return default;
            }

            // The entries are copied into a new mutable Dictionary, which becomes the value kept
            // on the application.
            application.Properties = new Dictionary<string, JsonElement>(properties);

            return default;
        }

        /// <summary>
        /// Sets the callback URLs associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="uris">The redirect_uri associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetRedirectUrisAsync(Application<TUser> application, ImmutableArray<string> uris, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // Empty or default input clears RedirectUris to null. The getter maps null back to an
            // empty array.
            if (uris.IsDefaultOrEmpty)
            {
                application.RedirectUris = null;
                return default;
            }

            application.RedirectUris = uris.ToArray();

            return default;
        }

        /// <summary>
        /// Sets the requirements associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="requirements">The requirements associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetRequirementsAsync(Application<TUser> application, ImmutableArray<string> requirements, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // Empty or default requirements are stored as null, and GetRequirementsAsync returns
            // an empty array for null.
            if (requirements.IsDefaultOrEmpty)
            {
                application.Requirements = null;
                return default;
            }

            application.Requirements = requirements.ToArray();

            return default;
        }

        /// <summary>
        /// Sets the settings associated with an application.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="settings">The settings associated with the application.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>
        /// A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.
        /// </returns>
        public virtual ValueTask SetSettingsAsync(Application<TUser> application, ImmutableDictionary<string, string?>? settings, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // Null or empty settings are stored as null, and GetSettingsAsync returns an empty
            // dictionary for null.
            if (settings is null || settings.Count == 0)
            {
                application.Settings = null;
                return default;
            }

            // Keys are compared ordinally, so settings whose names differ only in case are
            // distinct entries.
            application.Settings = new Dictionary<string, string?>(settings, StringComparer.Ordinal);

            return default;
        }

        /// <summary>
        /// Updates an existing application.
        /// </summary>
        /// <param name="application">The application to update.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
        /// <returns>A <see cref="ValueTask"/> that can be used to monitor the asynchronous operation.</returns>
        public virtual async ValueTask UpdateAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // Generate a new concurrency token and attach it
            // to the application before persisting the changes.
            var concurrencyToken = application.ConcurrencyToken!;
            // The current concurrency token is read before it is replaced, and that earlier value
            // is what goes to UpdateApplicationAsync. Swapping these two steps would pass the
            // freshly generated Guid instead. The application always leaves this method carrying a
            // new token.
            application.ConcurrencyToken = Guid.NewGuid().ToString();
            await BaseDeDatos.UpdateApplicationAsync(application, concurrencyToken, cancellationToken);
        }

        public IAsyncEnumerable<Application<TUser>> FindBySubjectAsync(string subject, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(subject))
            {
                throw new ArgumentException(Resources.ID0198, nameof(subject));
            }

            // This method is not an iterator, so an empty subject throws at call time. The query
            // itself runs only when the result is enumerated. The subject is matched against
            // UserId, the same owner whose scopes GetPermissionsAsync collects.
            return BaseDeDatos.Applications.AsNoTracking().Where(application => application.UserId == subject).AsAsyncEnumerable();
        }

        public ValueTask<string?> GetSubjectAsync(Application<TUser> application, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return new ValueTask<string?>(application.UserId);
        }

        public ValueTask SetSubjectAsync(Application<TUser> application, string? subject, CancellationToken cancellationToken)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // UserId is the owner that GetPermissionsAsync reads. Setting it to null leaves the
            // application with an empty permission list, and changing it replaces the scopes the
            // application receives.
            application.UserId = subject;

            return default;
        }

        public ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(Application<TUser> application, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(application.BackchannelLogoutSessionRequired);

        public ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(Application<TUser> application, CancellationToken cancellationToken = default)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            if (application.BackchannelLogoutUris is null)
            {
                return new ValueTask<ImmutableArray<string>>(ImmutableArray<string>.Empty);
            }

            return new ValueTask<ImmutableArray<string>>(ImmutableArray.CreateRange(application.BackchannelLogoutUris));
        }

        public ValueTask SetBackchannelLogoutSessionRequiredAsync(Application<TUser> application, bool sessionRequired, CancellationToken cancellationToken = default)
        {
            application.BackchannelLogoutSessionRequired = sessionRequired;
            return ValueTask.CompletedTask;
        }

        public ValueTask SetBackchannelLogoutUrisAsync(Application<TUser> application, ImmutableArray<string> uris, CancellationToken cancellationToken = default)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // Empty or default input clears BackchannelLogoutUris to null.
            // GetBackchannelLogoutUrisAsync returns ImmutableArray<string>.Empty for null.
            if (uris.IsDefaultOrEmpty)
            {
                application.BackchannelLogoutUris = null;
                return default;
            }

            application.BackchannelLogoutUris = uris.ToArray();

            return default;
        }
    }
}
