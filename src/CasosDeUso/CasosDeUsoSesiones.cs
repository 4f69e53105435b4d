/*
 * Exposes OData-queryable reads and deletes of OpenId sessions in two forms: administrative ones
 * that work on any session by id, and Mi/Mis ones that are limited to the user id resolved from
 * the current HTTP context. Every public method runs its body through TryCatchAsync with
 * TratarExcepcion as handler. Here ExcepcionDeAutorizacion is wrapped by
 * CreaYRegistraExcepcionDeValidacion like model exceptions, so a missing user id surfaces as a
 * validation error. Service and dependency exceptions go to CreaYRegistraExcepcionDeDependencia,
 * and anything unmatched goes to CreaYRegistraExcepcionDeServicio.
 */
using AutoMapper;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper.AspNet.OData;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Modelos.Dominio;

using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;

using Dalrazo.OpenId.Servicios.Dominio;
using Dtos = Dalrazo.OpenId.Modelos.Dtos;
using Dominio = Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.CasosDeUso
{
    public class CasosDeUsoSesiones<TUsuario, TUser>
        : ICasosDeUsoSesiones<TUsuario>, ILoggable
        where TUsuario : Usuario<TUsuario>
        where TUser : User<TUser>
    {
        private readonly IMapper _mapper;
        /// <summary>
        /// Source of domain sessions; reads begin at GetSessions and deletes go through
        /// RemoveSessionAsync.
        /// </summary>
        private readonly IServicioSessions<TUser> _servicioSessions;
        private readonly IServicioLogs _logs;
        /// <summary>
        /// Used only by the Mi/Mis methods to learn who is calling.
        /// </summary>
        private readonly HttpContext _contextoHttp;

        public CasosDeUsoSesiones(
            IServicioSessions<TUser> servicioSessions,
            IServicioLogs logs,
            IMapper mapper,
            HttpContext contextoHttp)
        {
            // The service, logs and mapper must be non-null; contextoHttp is kept as given and
            // matters only for the user-scoped methods.
            _servicioSessions = servicioSessions
                ?? throw new ArgumentNullException(nameof(servicioSessions));
            _logs = logs
                ?? throw new ArgumentNullException(nameof(logs));
            _mapper = mapper
                ?? throw new ArgumentNullException(nameof(mapper));
            _contextoHttp = contextoHttp;
        }

        /// <summary>
        /// Satisfies ILoggable by exposing the injected log service.
        /// </summary>
        public IServicioLogs Logs => _logs;

        public Task<IQueryable<Dtos.Sesion<TUsuario>>> GetSesionesAsync(ODataQueryOptions<Dtos.Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<IQueryable<Dtos.Sesion<TUsuario>>>(async () =>
            {
                // Returns sessions of all users, shaped by the optional OData options and
                // projected to the DTO by GetQueryAsync.
                return await _servicioSessions
                    .GetSessions()
                    .GetQueryAsync(_mapper, query);

            }, TratarExcepcion);

        public Task<Dtos.Sesion<TUsuario>> GetSesionAsync(string id, ODataQueryOptions<Dtos.Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<Dtos.Sesion<TUsuario>>(async () =>
            {
                // A null id stops here with ExcepcionModeloNoValido before the query is built.
                ValidaId(id);

                // Filters the domain sessions by id, maps and applies the OData options in
                // ApplyQueryAsync, then FirstOrDefaultAsync returns the single match or null.
                var sesion = await (await _servicioSessions
                    .GetSessions()
                    .Where(u => u.Id == id)
                    .ApplyQueryAsync(_mapper, query, cancellationToken)
                    .ConfigureAwait(false))
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // A null session becomes ExcepcionModeloNoExiste, so callers never receive null.
                ValidaExistencia(sesion);

                return sesion;

            }, TratarExcepcion);

        public Task DeleteSesionAsync(string id, CancellationToken cancellationToken = default)
            => this.TryCatchAsync(async () =>
            {
                ValidaId(id);

                // Removal proceeds after only the null check on the id, with no existence or owner
                // lookup first.
                await _servicioSessions.RemoveSessionAsync(id, cancellationToken);

            }, TratarExcepcion);

        ///<inheritdoc/>
        public Task<IQueryable<Dtos.Sesion<TUsuario>>> GetMisSesionesAsync(ODataQueryOptions<Dtos.Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<IQueryable<Dtos.Sesion<TUsuario>>>(async () =>
            {
                // ValidaUserId runs before the filter so a request without a usable user id fails
                // instead of filtering on null.
                var userId = _contextoHttp.GetUserId();
                ValidaUserId(userId);

                return await _servicioSessions
                    .GetSessions()
                    .Where(a => a.UserId == userId)
                    .GetQueryAsync(_mapper, query);
            }, TratarExcepcion);

        ///<inheritdoc/>
        public Task<Dtos.Sesion<TUsuario>> GetMiSesionAsync(string id, ODataQueryOptions<Dtos.Sesion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<Dtos.Sesion<TUsuario>>(async () =>
            {
                ValidaId(id);
                var userId = _contextoHttp.GetUserId();
                ValidaUserId(userId);

                // Matching on id and owner together makes another user's session indistinguishable
                // from a missing one: both end as null and then ExcepcionModeloNoExiste.
                var sesion = await (await _servicioSessions
                    .GetSessions()
                    .Where(a => a.Id == id && a.UserId == userId)
                    .ApplyQueryAsync(_mapper, query, cancellationToken)
                    .ConfigureAwait(false))
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // Guarantees a non-null return; for example, caller u1 asking for a session owned
                // by u2 reaches this line with null and gets ExcepcionModeloNoExiste.
                ValidaExistencia(sesion);

                return sesion;

            }, TratarExcepcion);

        ///<inheritdoc/>
        public Task DeleteMiSesionAsync(string id, CancellationToken cancellationToken = default)
            => this.TryCatchAsync(async () =>
            {
                ValidaId(id);
                var userId = _contextoHttp.GetUserId();
                ValidaUserId(userId);
                // Loads the domain session so its owner can be compared; the removal below runs
                // only after ValidaPertenencia passes.
                var sesion = await _servicioSessions.GetSessionAsync(id, cancellationToken);
                ValidaPertenencia(sesion, userId);

                await _servicioSessions.RemoveSessionAsync(id, cancellationToken);

            }, TratarExcepcion);

        /// <summary>
        /// Envuelve una excepción capturada en el contexto de CasosDeUsoSesiones.
        /// </summary>
        /// <param name="exception">Excepción a envolver.</param>
        /// <returns>Excepción envuelta.</returns>
        private Exception TratarExcepcion(Exception exception)
            => exception switch
            {
                ExcepcionDeAutorizacion =>
                    this.CreaYRegistraExcepcionDeValidacion(exception),
                ExcepcionDeModelo =>
                    this.CreaYRegistraExcepcionDeValidacion(exception),
                ExcepcionDeValidacion e =>
                    e.InnerException switch
                    {
                        ExcepcionModeloNoValido em =>
                            this.CreaYRegistraExcepcionDeValidacion(
                                new ExcepcionModeloNoValido(em.Errores, exception)),
                        ExcepcionModeloNoExiste =>
                            this.CreaYRegistraExcepcionDeValidacion(
                                new ExcepcionModeloNoExiste(exception)),
                        ExcepcionModeloYaExiste =>
                            this.CreaYRegistraExcepcionDeValidacion(
                                new ExcepcionModeloYaExiste(exception)),
                        _ =>
                            this.CreaYRegistraExcepcionDeValidacion(exception)
                    },
                ExcepcionDeServicio =>
                    this.CreaYRegistraExcepcionDeDependencia(exception),
                ExcepcionDeDependencia =>
                    this.CreaYRegistraExcepcionDeDependencia(exception),
                _ =>
                    this.CreaYRegistraExcepcionDeServicio(exception)
            };

        /// <summary>
        /// Valida que el identificador no sea null.
        /// </summary>
        /// <param name="id">Identificador.</param>
        /// <exception cref="ExcepcionModeloNoValido">Si es null.</exception>
        private void ValidaId([NotNull] string? id)
        {
            // Errors are recorded under an empty key and travel inside ExcepcionModeloNoValido.
            ModelStateDictionary errores = new();

            // Only null fails; an empty string is allowed through to the lookup.
            if (id is null)
            {
                errores
                    .AddModelError(
                        string.Empty,
                        "Session id cannot be null.");
                throw new ExcepcionModeloNoValido(errores);
            }
        }

        /// <summary>
        /// Validad la existencia de una sesión.
        /// </summary>
        /// <param name="session">Sesión.</param>
        /// <exception cref="ExcepcionModeloNoExiste">Si no existe.</exception>
        private void ValidaExistencia([NotNull] Dtos.Sesion<TUsuario>? session)
        {
            if (session is null)
            {
                throw new ExcepcionModeloNoExiste();
            }
        }

        /// <summary>
        /// A session owned by someone else is reported as not existing, hiding whether it exists at
        /// all.
        /// </summary>
        private void ValidaPertenencia(Dominio.Session<TUser> sesion, string userId)
        {
            if (sesion.UserId != userId)
            {
                throw new ExcepcionModeloNoExiste();
            }
        }

        /// <summary>
        /// Valida el identificador de la solicitud.
        /// </summary>
        /// <param name="userId">Identificador.</param>
        /// <exception cref="ExcepcionDeAutorizacion">Si es null.</exception>
        private void ValidaUserId([NotNull] string? userId)
        {
            // Null, empty and whitespace-only ids all fail; NotNull tells the compiler userId is
            // non-null once this returns.
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ExcepcionDeAutorizacion("Usuario sin identificador");
            }
        }
    }
}
