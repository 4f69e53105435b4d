/*
 * Wraps the broker's OpenID authorization set with list, existence, read, create, update and
 * delete operations. Each of the six data operations runs inside this.TryCatch or
 * this.TryCatchAsync, with TratarExcepcion as the second argument that sorts failures into
 * validation, service or dependency exceptions. Queries use AsNoTracking on the Authorizations
 * set, and writes go through the broker's insert, update and delete methods. Creation fills in a
 * missing CreationDate. Update checks that the row exists, then sends the caller's concurrency
 * token together with a freshly generated one to the broker. The class keeps no state beyond its
 * two injected dependencies.
 */
using AutoMapper;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Modelos.Dominio;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.OpenId.Servicios.Dominio
{
    /// <summary>
    /// Implementación del servicio para el CRUD de autorizaciones de OpenID.
    /// </summary>
    /// <typeparam name="TUser">Tipo del usuario.</typeparam>
    public class ServicioAuthorizations<TUser>
        : IServicioAuthorizations<TUser>, ILoggable
        where TUser
        : User<TUser>
    {
        /// <summary>
        /// Returned by the Logs property; a null value is refused in the constructor with
        /// ArgumentNullException.
        /// </summary>
        private readonly IServicioLogs _logs;

        /// <summary>
        /// Provides the Authorizations query set and the insert, update and delete operations; it
        /// is kept exactly as the constructor received it.
        /// </summary>
        private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;

        #region Constructor ...................................................

        /// <summary>
        /// Constructor.
        /// </summary>
        public ServicioAuthorizations(
            IServicioLogs logs,
            IBrokerBaseDeDatos<TUser> baseDeDatos)
        {
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _baseDeDatos = baseDeDatos;
        }

        /// <summary>
        /// Servicio de logs.
        /// </summary>
        public IServicioLogs Logs
        {
            get
            {
                return _logs;
            }
        }
        #endregion

        #region GetAuthorizations
        /// <summary>
        /// Obtiene la Authorizations.
        /// </summary>
        /// <returns>Colección de Authorizations.</returns>
        public IQueryable<Authorization<TUser>> GetAuthorizations()
        {
            // Only an untracked query is built here, and it runs when the caller enumerates it.
            // Any database error raised at that point happens after this method has returned,
            // outside the TryCatch call.
            return this.TryCatch(
                delegate
                {
                    return _baseDeDatos.Authorizations
                        .AsNoTracking();
                },
                TratarExcepcion);
        }
        #endregion

        #region ExistAuthorizationAsync
        /// <summary>
        /// Verifica si existe una Authorization en específico.
        /// </summary>
        /// <param name="id">Id del Authorization.</param>
        /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
        /// <returns></returns>
        public Task<bool> ExistAuthorizationAsync(
            string id,
            CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(
                async delegate
                {
                    // ValidaId rejects only null, so an empty id still reaches AnyAsync. A missing
                    // authorization gives false rather than an exception.
                    ValidaId(id);

                    return await _baseDeDatos.Authorizations
                        .AsNoTracking()
                        .AnyAsync(s =>
                            s.Id == id,
                            cancellationToken);
                },
                TratarExcepcion);
        }
        #endregion

        #region GetAuthorizationAsync
        /// <summary>
        /// Obtiene una Authorization en específico.
        /// </summary>
        /// <param name="id">Id del Authorization.</param>
        /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
        /// <returns></returns>
        public Task<Authorization<TUser>> GetAuthorizationAsync(
            string id,
            CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(
                async delegate
                {
                    ValidaId(id);

                    // A miss leaves null here, and ValidaExistencia converts it to
                    // ExcepcionModeloNoExiste, so a normal return never hands back null.
                    var authorizacion = await _baseDeDatos.Authorizations
                        .AsNoTracking()
                        .FirstOrDefaultAsync(s =>
                            s.Id == id,
                            cancellationToken);

                    ValidaExistencia(authorizacion);

                    return authorizacion;
                },
                TratarExcepcion);
        }
        #endregion

        #region CreateAuthorizationAsync
        /// <summary>
        /// Crea una Authorization.
        /// </summary>
        /// <param name="authorization">Authorization a crear.</param>
        /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
        /// <returns>Authorization creado.</returns>
        public Task<Authorization<TUser>> CreateAuthorizationAsync(
            Authorization<TUser> authorization,
            CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(
                async delegate
                {
                    ValidaModelo(authorization);

                    // A date the caller supplied is kept, and only a null date is filled with the
                    // current UTC time. For example, a CreationDate of null becomes
                    // DateTimeOffset.UtcNow, while an explicit past date is sent to the insert
                    // unchanged.
                    authorization.CreationDate = authorization.CreationDate
                        ?? DateTimeOffset.UtcNow;

                    // No existence lookup precedes the insert. How a duplicate id ends up depends
                    // on what the broker throws and on which TratarExcepcion arm it matches.
                    return await _baseDeDatos
                        .InsertAuthorizationAsync(
                            authorization,
                            cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);
                },
                TratarExcepcion);
        }
        #endregion

        #region UpdateAuthorizationAsync
        /// <summary>
        /// Actualiza una Authorization.
        /// </summary>
        /// <param name="authorization">Authorization a actualizar.</param>
        /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
        /// <returns>Authorization actualizado.</returns>
        public Task<Authorization<TUser>> UpdateAuthorizationAsync(
            Authorization<TUser> authorization,
            CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(
                async delegate
                {
                    ValidaModelo(authorization);

                    // The stored row is read first so that a missing authorization is reported as
                    // not-exist; the token the caller sent is the expected value for the update.
                    var consulta = await _baseDeDatos.Authorizations
                        .AsNoTracking()
                        .FirstOrDefaultAsync(u => u.Id == authorization.Id,
                            cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    ValidaExistencia(consulta);

                    // The caller's token has to be read before the next line replaces it.
                    // Otherwise the broker would receive the newly generated value twice and lose
                    // the one the caller held.
                    var concurrency = authorization.ConcurrencyToken;

                    // Guid.NewGuid().ToString() yields a 36-character string in the default
                    // hyphenated format. If the caller sent token "A", the broker receives the
                    // authorization carrying this new value plus "A" as the separate concurrency
                    // argument.
                    authorization.ConcurrencyToken = Guid.NewGuid().ToString();

                    var respuesta = await _baseDeDatos
                        .UpdateAuthorizationAsync(
                            authorization,
                            concurrency,
                            cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    // A null result from the broker, even after the existence check passed, is
                    // reported as ExcepcionModeloNoExiste.
                    ValidaExistencia(respuesta);

                    return respuesta;
                },
                TratarExcepcion);
        }
        #endregion

        #region RemoveAuthorizationAsync
        /// <summary>
        /// Borra una autorización con un Id en específico.
        /// </summary>
        /// <param name="id">Id de Authorization a borrar.</param>
        /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
        /// <returns>Authorization borrado.</returns>
        public Task<Authorization<TUser>> RemoveAuthorizationAsync(
            string id,
            CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(
                async delegate
                {
                    ValidaId(id);

                    // Looking the row up first turns a missing id into ExcepcionModeloNoExiste
                    // before any delete is attempted. The broker then deletes this untracked
                    // instance that was just read.
                    var authorizacion = await _baseDeDatos.Authorizations
                        .AsNoTracking()
                        .FirstOrDefaultAsync(s =>
                            s.Id == id,
                            cancellationToken);

                    ValidaExistencia(authorizacion);

                    authorizacion = await _baseDeDatos.DeleteAuthorizationAsync(
                        authorizacion,
                        cancellationToken);

                    // The delete result is checked again, so a null broker return also ends as
                    // ExcepcionModeloNoExiste rather than a null result.
                    ValidaExistencia(authorizacion);

                    return authorizacion;
                },
                TratarExcepcion);
        }
        #endregion

        #region Métodos auxiliares ............................................
        /// <summary>
        /// Servicio que transforma una excepción técnica en una excepción de dominio.
        /// </summary>
        /// <param name="exception">Excepción a convertir</param>
        /// <returns>Excepción de dominio resultante.</returns>
        private Exception TratarExcepcion(Exception exception)
        {
            // Arms are tried in order and the first match wins. The guarded ExcepcionDeValidacion
            // arms therefore precede the unguarded one that catches every other
            // ExcepcionDeValidacion. ExcepcionDeServicio and ExcepcionDeDependencia both map to a
            // dependency exception. Anything that matches no earlier arm, for example an
            // ArgumentException, becomes a service exception.
            return exception switch
            {
                ExcepcionDeModelo =>
                    this.CreaYRegistraExcepcionDeValidacion(exception),

                ExcepcionDeValidacion excepcion
                    when excepcion.InnerException is ExcepcionModeloNoValido =>
                    this.CreaYRegistraExcepcionDeServicio(exception),

                ExcepcionDeValidacion excepcion
                    when excepcion.InnerException is ExcepcionModeloNoExiste =>
                    this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloNoExiste(exception)),

                ExcepcionDeValidacion excepcion
                    when excepcion.InnerException is ExcepcionModeloYaExiste =>
                    this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloYaExiste(exception)),

                ExcepcionDeValidacion =>
                    this.CreaYRegistraExcepcionDeValidacion(exception),

                ExcepcionDeServicio =>
                    this.CreaYRegistraExcepcionDeDependencia(exception),

                ExcepcionDeDependencia =>
                    this.CreaYRegistraExcepcionDeDependencia(exception),

                _ =>
                    this.CreaYRegistraExcepcionDeServicio(exception)
            };
        }

        private void ValidaModelo([System.Diagnostics.CodeAnalysis.NotNull]
            Authorization<TUser> authorization)
        {
            // Each call gets its own dictionary, so the ExcepcionModeloNoValido thrown below holds
            // just this call's message, stored under the empty key.
            var modelstate = new ModelStateDictionary();

            if (authorization == null)
            {
                modelstate.AddModelError(
                    string.Empty,
                    "Authorization cannot be null.");
                throw new ExcepcionModeloNoValido(modelstate);
            }

            if (modelstate.Count > 0)
            {
                throw new ExcepcionModeloNoValido(modelstate);
            }
        }

        private void ValidaId([System.Diagnostics.CodeAnalysis.NotNull]
            string id)
        {
            // The same empty-key model-state pattern is used here, with an id-specific message.
            // Only a null id triggers it.
            var modelstate = new ModelStateDictionary();

            if (id == null)
            {
                modelstate.AddModelError(
                    string.Empty,
                    "Authorization id cannot be null.");
                throw new ExcepcionModeloNoValido(modelstate);
            }
        }

        /// <summary>
        /// Takes object so one check serves both lookup results and broker results. NotNull lets
        /// later code use the value without a null warning.
        /// </summary>
        private void ValidaExistencia(
            [System.Diagnostics.CodeAnalysis.NotNull] object authorization)
        {
            if (authorization == null)
            {
                throw new ExcepcionModeloNoExiste();
            }
        }
        #endregion
    }
}
