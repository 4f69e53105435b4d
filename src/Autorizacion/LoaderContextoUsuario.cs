/*
 * Works out the caller's effective permissions for OpenId requests. The constructor reads the user
 * id, the client id and the session id from the current principal's claims.
 * GetPermisosUsuarioAsync intersects the base permissions with the scope ids the user permanently
 * authorized for that client's NonAutonomous application. The result is cached for one minute
 * under a key built from `_userIds` and `_clientId`.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Extensiones;
using Dalrazo.OpenId.Modelos.Dominio;
using System.Security.Claims;
using static Dalrazo.Identity.Autorizacion.Permisos;

namespace Dalrazo.OpenId.Autorizacion
{
    /// <summary>
    /// Loads the request's user context for OpenId: narrows a user's permissions to the scopes they
    /// permanently granted to the calling client, and keeps the session id of the token's sid claim.
    /// </summary>
    public class LoaderContextoUsuario<TUser> : Identity.Autorizacion.LoaderContextoUsuario<TUser>
        where TUser : User<TUser>
    {

        private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;
        private readonly IMemoryCache _cache;

        private readonly string _userId;
        private readonly string _clientId;

        public LoaderContextoUsuario(
            IBrokerBaseDeDatos<TUser> baseDeDatos,
            IMemoryCache cache,
            HttpContext httpContext,
            IOptions<IdentityOptions> options) : base(baseDeDatos, cache, httpContext, options)
        { 
            _baseDeDatos = baseDeDatos;
            _cache = cache;
            // User id and client id are captured once per instance, so every later query and cache
            // key uses these values.
            _userId = GetUserId(httpContext.User, options);
            _clientId = GetClientId(httpContext.User, options);
            var sessionId = httpContext.User.FindFirstValue(ConstantesOpenId.ClaimTypes.SessionId);
            // The session id is stored on the HttpContext only when the token carries the
            // SessionId claim; without it, nothing is set.
            if (sessionId != null) httpContext.SetSessionId(sessionId);
        }

        public override async Task<Permisos> GetPermisosUsuarioAsync(CancellationToken cancellationToken = default)
        {
            // A cached entry that is null counts as a miss and is recomputed.
            if (_cache.TryGetValue(ConstantesOpenId.Cache.KeyPermisos([.. _userIds, _clientId]), out Permisos? permisos) && permisos != null)
                return permisos;

            Permisos permisosBase = await base.GetPermisosUsuarioAsync(cancellationToken);

            Permisos permisosAutorizados = await GetPermisosAutorizadosAsync(cancellationToken);

            // Only permissions present in both sets survive, so a client never widens what the
            // user already has.
            permisos = Interseccion(permisosBase, permisosAutorizados);

            // For up to one minute, new or revoked authorizations are not reflected for this user
            // and client pair.
            _cache.Set(ConstantesOpenId.Cache.KeyPermisos([.. _userIds, _clientId]), permisos, TimeSpan.FromMinutes(1));

            return permisos;
        }

        private string GetUserId(ClaimsPrincipal user, IOptions<IdentityOptions> options) => user.FindFirstValue(options.Value.ClaimsIdentity.UserIdClaimType);
        private string GetClientId(ClaimsPrincipal user, IOptions<IdentityOptions> options) => user.FindFirstValue("client_id");

        private async Task<Permisos> GetPermisosAutorizadosAsync(CancellationToken cancellationToken)
        {
            string? applicationId = await _baseDeDatos
                .Applications
                .Where(a => a.ClientId == _clientId && a.ApplicationType == ApplicationType.NonAutonomous)
                .Select(a => a.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (applicationId == null)
                return Todos();

            // Each scope of every permanent authorization the user gave this application becomes a
            // Permiso whose Id is the scope id.
            return new Permisos((await _baseDeDatos.AuthorizationScopes
                .Where(a => a.Authorization.ApplicationId == applicationId && a.Authorization.UserId == _userId && a.Authorization.Type == AuthorizationType.Permanent)
                .ToListAsync(cancellationToken))
                .Select(s => new Permisos.Permiso { Id = s.ScopeId }));
        }
    }
}
