/*
 * Exposes OData-queryable reads and deletes of OpenId authorizations in two forms: administrative
 * ones that reach any authorization by id, and Mi/Mis ones limited to the user id taken from the
 * current HTTP context. Each public method runs its body through TryCatchAsync with
 * TratarExcepcion as the handler. TratarExcepcion returns ExcepcionDeAutorizacion unchanged and
 * sends model and validation exceptions to CreaYRegistraExcepcionDeValidacion. It sends service
 * and dependency exceptions to CreaYRegistraExcepcionDeDependencia and everything else to
 * CreaYRegistraExcepcionDeServicio. For an ExcepcionDeValidacion whose inner exception is
 * NoValido, NoExiste or YaExiste, a new inner exception of the same kind is built around the
 * caught one before wrapping.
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
    public class CasosDeUsoAutorizaciones<TUsuario, TUser>
        : ICasosDeUsoAutorizaciones<TUsuario>, ILoggable
        where TUsuario : Usuario<TUsuario>
        where TUser : User<TUser>
    {
        private readonly IMapper _mapper;
        /// <summary>
        /// Source of domain authorizations; every read starts from its GetAuthorizations queryable
        /// and every delete goes through RemoveAuthorizationAsync.
        /// </summary>
        private readonly IServicioAuthorizations<TUser> _servicioAuthorizations;
        private readonly IServicioLogs _logs;
        /// <summary>
        /// Read only by the Mi/Mis methods, to obtain the caller's user id.
        /// </summary>
        private readonly HttpContext _contextoHttp;

        public CasosDeUsoAutorizaciones(
            IServicioAuthorizations<TUser> servicioAuthorizations,
            IServicioLogs logs,
            IMapper mapper,
            HttpContext contextoHttp)
        {
            // The service, logs and mapper are required at construction; contextoHttp is stored
            // without a check, so only the user-scoped methods depend on it.
            _servicioAuthorizations = servicioAuthorizations
                ?? throw new ArgumentNullException(nameof(servicioAuthorizations));
            _logs = logs
                ?? throw new ArgumentNullException(nameof(logs));
            _mapper = mapper
                ?? throw new ArgumentNullException(nameof(mapper));
            _contextoHttp = contextoHttp;
        }

        /// <summary>
        /// Satisfies ILoggable by handing out the injected log service.
        /// </summary>
        public IServicioLogs Logs => _logs;

        public Task<IQueryable<Dtos.Autorizacion<TUsuario>>> GetAutorizacionesAsync(ODataQueryOptions<Dtos.Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<IQueryable<Dtos.Autorizacion<TUsuario>>>(async () =>
            {
                // No owner filter is applied, so the result spans every user's authorizations; the
                // OData options and the mapping to the DTO are applied by GetQueryAsync.
                return await _servicioAuthorizations
                    .GetAuthorizations()
                    .GetQueryAsync(_mapper, query);

            }, TratarExcepcion);

        public Task<Dtos.Autorizacion<TUsuario>> GetAutorizacionAsync(string id, ODataQueryOptions<Dtos.Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<Dtos.Autorizacion<TUsuario>>(async () =>
            {
                // Rejects a null id before any query is built, so the caller gets a validation
                // error instead of a lookup on null.
                ValidaId(id);

                // The id filter runs on the domain entities first. ApplyQueryAsync then maps them
                // to the DTO and applies the OData options, and FirstOrDefaultAsync takes at most
                // one result, giving null when nothing matches.
                var autorizacion = await (await _servicioAuthorizations
                    .GetAuthorizations()
                    .Where(u => u.Id == id)
                    .ApplyQueryAsync(_mapper, query, cancellationToken)
                    .ConfigureAwait(false))
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                // Turns a null result into ExcepcionModeloNoExiste, so the method never returns
                // null.
                ValidaExistencia(autorizacion);

                return autorizacion;

            }, TratarExcepcion);

        public Task DeleteAutorizacionAsync(string id, CancellationToken cancellationToken = default)
            => this.TryCatchAsync(async () =>
            {
                ValidaId(id);

                // Only the id is checked here; neither existence nor ownership is verified before
                // removal.
                await _servicioAuthorizations.RemoveAuthorizationAsync(id, cancellationToken);

            }, TratarExcepcion);

        ///<inheritdoc/>
        public Task<IQueryable<Dtos.Autorizacion<TUsuario>>> GetMisAutorizacionesAsync(ODataQueryOptions<Dtos.Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<IQueryable<Dtos.Autorizacion<TUsuario>>>(async () =>
            {
                // The user id is resolved before querying, and ValidaUserId throws
                // ExcepcionDeAutorizacion for a missing or blank one rather than letting an
                // anonymous request run the filter.
                var userId = _contextoHttp.GetUserId();
                ValidaUserId(userId);

                return await _servicioAuthorizations
                    .GetAuthorizations()
                    .Where(a => a.UserId == userId)
                    .GetQueryAsync(_mapper, query);
            }, TratarExcepcion);

        ///<inheritdoc/>
        public Task<Dtos.Autorizacion<TUsuario>> GetMiAutorizacionAsync(string id, ODataQueryOptions<Dtos.Autorizacion<TUsuario>>? query = null, CancellationToken cancellationToken = default)
            => this.TryCatchAsync<Dtos.Autorizacion<TUsuario>>(async () =>
            {
                ValidaId(id);
                var userId = _contextoHttp.GetUserId();
                ValidaUserId(userId);

                // Filtering on both id and owner means an authorization that exists but belongs to
                // another user yields null, and ValidaExistencia then reports it exactly like a
                // missing one.
                var autorizacion = await (await _servicioAuthorizations
                    .GetAuthorizations()
                    .Where(a => a.Id == id && a.UserId == userId)
                    .ApplyQueryAsync(_mapper, query, cancellationToken)
                    .ConfigureAwait(false))
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                ValidaExistencia(autorizacion);

                return autorizacion;

            }, TratarExcepcion);

        ///<inheritdoc/>
        public Task DeleteMiAutorizacionAsync(string id, CancellationToken cancellationToken = default)
            => this.TryCatchAsync(async () =>
            {
                ValidaId(id);
                var userId = _contextoHttp.GetUserId();
                ValidaUserId(userId);
                // The domain entity is loaded and its owner compared before removal, so
                // RemoveAuthorizationAsync runs only once ValidaPertenencia has passed.
                var autorizacion = await _servicioAuthorizations.GetAuthorizationAsync(id, cancellationToken);
                ValidaPertenencia(autorizacion, userId);

                await _servicioAuthorizations.RemoveAuthorizationAsync(id, cancellationToken);

            }, TratarExcepcion);

        /// <summary>
        /// Envuelve una excepción capturada en el contexto de CasosDeUsoAutorizaciones.
        /// </summary>
        /// <param name="exception">Excepción a envolver.</param>
        /// <returns>Excepción envuelta.</returns>
        private Exception TratarExcepcion(Exception exception)
            => exception switch
            {
                ExcepcionDeAutorizacion =>
                    exception,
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
            // Collects the error under an empty key, which the thrown ExcepcionModeloNoValido
            // carries.
            ModelStateDictionary errores = new();

            // Only null is rejected; an empty or whitespace id passes on to the query.
            if (id is null)
            {
                errores
                    .AddModelError(
                        string.Empty,
                        "Autorizacion id cannot be null.");
                throw new ExcepcionModeloNoValido(errores);
            }
        }

        /// <summary>
        /// Validad la existencia de una autorización.
        /// </summary>
        /// <param name="autorizacion">Autorización.</param>
        /// <exception cref="ExcepcionModeloNoExiste">Si no existe.</exception>
        private void ValidaExistencia([NotNull] Dtos.Autorizacion<TUsuario>? autorizacion)
        {
            if (autorizacion is null)
            {
                throw new ExcepcionModeloNoExiste();
            }
        }

        /// <summary>
        /// Reports a foreign authorization as not existing, so a caller cannot tell another user's
        /// authorization from an absent one.
        /// </summary>
        private void ValidaPertenencia(Dominio.Authorization<TUser> authorization, string userId)
        {
            if (authorization.UserId != userId)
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
            // Uses IsNullOrWhiteSpace, so a claim value of only spaces counts as no user; the
            // NotNull attribute lets the compiler treat userId as non-null after this returns.
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ExcepcionDeAutorizacion("Usuario sin identificador");
            }
        }
    }
}
