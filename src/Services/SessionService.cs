/*
 * Exposes sessions held by IOpenIdSessionManager as Session DTOs, either all of them or only those
 * of one subject. Each public method hands its body and TratarExcepcion to TryCatchAsync, so
 * failures are translated into the validation, service or dependency exceptions chosen there.
 * Lookups check the id with ValidaId, fetch through the manager, check existence with
 * ValidaExistencia and then read each field via MapAsync, and removals map before deleting.
 * Listing loads every session into memory and wraps the result in AsyncQueryable, so callers
 * filter an in-memory copy.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Dalrazo.EF.Collections;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.OpenId.Abstractions.Entities;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Store;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.Models;
using Dalrazo.OpenId.Models.Databases;
using Dalrazo.OpenId.Models.Domain;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using System.Runtime.InteropServices;
using Dalrazo.Utilidades;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;

namespace Dalrazo.OpenId.Services
{
    /// <summary>
    /// Service to manage sessions
    /// </summary>
    public class SessionService : ISessionService, ILoggable
    {
        /// <summary>
        /// Logger exposed through Logs; the service passes itself to TryCatchAsync and the
        /// CrearYRegistra helpers.
        /// </summary>
        private readonly IServicioLogs _logs;
        /// <summary>
        /// Only source of session data: every read, lookup and delete goes through it, and sessions
        /// come back as untyped objects read through its getters.
        /// </summary>
        private readonly IOpenIdSessionManager _sessionManager;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logs"></param>
        /// <param name="sessionManager"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public SessionService(IServicioLogs logs, IOpenIdSessionManager sessionManager)
        {
            // Both dependencies are required, and a null one fails construction immediately.
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        }

        /// <summary>
        /// Servicio de logs
        /// </summary>
        public IServicioLogs Logs { get => _logs; }

        /// <summary>
        /// Get sessions
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<IQueryable<Session>> GetSessionsAsync(CancellationToken cancellationToken = default)
        {
            // ListAsync is called with both arguments null, and every returned session is mapped
            // one by one, with each mapping costing several manager calls.
            return TryCatchAsync(this, async () =>
            {
                var list = new List<Session>();
                await foreach (var item in _sessionManager.ListAsync(null, null, cancellationToken))
                {
                    var session = await MapAsync(item, cancellationToken);
                    list.Add(session);
                }
                // The list is fully built before wrapping, so the query runs over a snapshot and
                // does not see later changes in the store.
                return new AsyncQueryable<Session>(list.AsQueryable());
            }, TratarExcepcion);
        }

        /// <summary>
        /// Check if session exists
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<bool> ExistSessionAsync(string id, CancellationToken cancellationToken = default)
        {
            return TryCatchAsync(this, async () =>
            {
                ValidaId(id);
                // Only presence is tested; the session is not mapped.
                return await _sessionManager.FindByIdAsync(id, cancellationToken) is not null;
            }, TratarExcepcion);
        }

        /// <summary>
        /// Get session in database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Session> GetSessionAsync(string id, CancellationToken cancellationToken = default)
        {
            return TryCatchAsync(this, async () =>
            {
                ValidaId(id);

                var session = await _sessionManager.FindByIdAsync(id, cancellationToken);

                // A missing id ends here with ExcepcionModeloNoExiste rather than a null result.
                ValidaExistencia(session);

                return await MapAsync(session, cancellationToken);
            }, TratarExcepcion);
        }

        /// <summary>
        /// Delete session in database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Session> RemoveSessionAsync(string id, CancellationToken cancellationToken = default)
        {
            return TryCatchAsync(this, async () =>
            {
                ValidaId(id);

                var session = await _sessionManager.FindByIdAsync(id, cancellationToken);

                ValidaExistencia(session);

                // Mapping happens before DeleteAsync so that the returned Session describes the
                // removed entry.
                var result = await MapAsync(session, cancellationToken);

                await _sessionManager.DeleteAsync(session, cancellationToken);

                return result;
            }, TratarExcepcion);
        }

        /// <summary>
        /// Get sessions of a subject 
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<IQueryable<Session>> GetSubjectSessionsAsync(string subject, CancellationToken cancellationToken = default)
        {
            // Every session is loaded and its subject fetched before filtering, so the cost grows
            // with all sessions, not just the subject's.
            return TryCatchAsync(this, async () =>
            {
                var list = new List<Session>();
                await foreach (var item in _sessionManager.ListAsync(null, null, cancellationToken))
                {
                    // Subjects are compared ordinally, so case matters: a session of 'Alice' is
                    // skipped when subject is 'alice'. A null subject matches only sessions whose
                    // subject is also null.
                    if (!string.Equals(await _sessionManager.GetSubjectAsync(item, cancellationToken), subject, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var session = await MapAsync(item, cancellationToken);
                    list.Add(session);
                }
                return new AsyncQueryable<Session>(list.AsQueryable());
            }, TratarExcepcion);
        }

        /// <summary>
        /// Check if subject session exists 
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="id"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<bool> ExistSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default)
        {
            return TryCatchAsync(this, async () =>
            {
                ValidaId(id);
                // A session owned by another subject counts as absent, so this returns false for
                // it.
                return await FindSubjectSessionAsync(subject, id, cancellationToken) is not null;
            }, TratarExcepcion);
        }

        /// <summary>
        /// Get session of a subject in database
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="id"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Session> GetSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default)
        {
            return TryCatchAsync(this, async () =>
            {
                ValidaId(id);

                // FindSubjectSessionAsync returns null both for an unknown id and for another
                // subject's session, so both fail the next check the same way.
                var session = await FindSubjectSessionAsync(subject, id, cancellationToken);

                ValidaExistencia(session);

                return await MapAsync(session, cancellationToken);
            }, TratarExcepcion);
        }

        /// <summary>
        /// Delete session of a subject in database
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="id"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Task<Session> RemoveSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default)
        {
            return TryCatchAsync(this, async () =>
            {
                ValidaId(id);

                var session = await FindSubjectSessionAsync(subject, id, cancellationToken);

                ValidaExistencia(session);

                var result = await MapAsync(session, cancellationToken);

                // Deletion happens only after the lookup above has confirmed ownership.
                await _sessionManager.DeleteAsync(session, cancellationToken);

                return result;
            }, TratarExcepcion);
        }

        #region Helpers

        /// <summary>
        /// Translates any exception raised inside a public method into one of the service's
        /// exception kinds; each CrearYRegistra helper receives this service.
        /// </summary>
        private Exception TratarExcepcion(Exception exception)
        {
            // Arm order matters: the guarded ExcepcionDeValidacion arms must stay before the
            // unguarded one. A validation error wrapping ExcepcionModeloNoExiste or
            // ExcepcionModeloYaExiste is rewrapped in a new instance of the same kind.
            // ExcepcionDeServicio and ExcepcionDeDependencia both become dependency errors, and
            // anything unmatched becomes a service error.
            Exception result = exception switch
            {
                Mvc.Excepciones.ExcepcionDeModelo => CrearYRegistraExcepcionDeValidacion(this, exception),
                Mvc.Excepciones.ExcepcionDeValidacion validacion when validacion.InnerException is Mvc.Excepciones.Modelos.ExcepcionModeloNoValido => CrearYRegistraExcepcionDeServicio(this, exception),
                Mvc.Excepciones.ExcepcionDeValidacion validacion when validacion.InnerException is Mvc.Excepciones.Modelos.ExcepcionModeloNoExiste => CrearYRegistraExcepcionDeValidacion(this, new Mvc.Excepciones.Modelos.ExcepcionModeloNoExiste(exception)),
                Mvc.Excepciones.ExcepcionDeValidacion validacion when validacion.InnerException is Mvc.Excepciones.Modelos.ExcepcionModeloYaExiste => CrearYRegistraExcepcionDeValidacion(this, new Mvc.Excepciones.Modelos.ExcepcionModeloYaExiste(exception)),
                Mvc.Excepciones.ExcepcionDeValidacion validacion => CrearYRegistraExcepcionDeValidacion(this, exception),
                Mvc.Excepciones.ExcepcionDeServicio servicio => CrearYRegistraExcepcionDeDependencia(this, exception),
                Mvc.Excepciones.ExcepcionDeDependencia dependencia => CrearYRegistraExcepcionDeDependencia(this, exception),
                _ => CrearYRegistraExcepcionDeServicio(this, exception),
            };
            return result;
        }

        /// <summary>
        /// Builds the DTO from an untyped manager entity by asking the manager for each field
        /// separately and awaiting the calls one after another.
        /// </summary>
        private async Task<Session> MapAsync(object session, CancellationToken cancellationToken)
        {
            // A null status from the manager becomes default(Status); otherwise the string is
            // converted with MapeaEnum.
            var result = new Session
            {
                Id = await _sessionManager.GetIdAsync(session, cancellationToken),
                ApplicationId = await _sessionManager.GetApplicationIdAsync(session, cancellationToken),
                ProviderName = await _sessionManager.GetProviderNameAsync(session, cancellationToken),
                Application = null,
                CreationDate = (await _sessionManager.GetCreationDateAsync(session, cancellationToken)).Value,
                RedemptionDate = await _sessionManager.GetRedemptionDateAsync(session, cancellationToken),
                ExpirationDate = await _sessionManager.GetExpirationDateAsync(session, cancellationToken),
                Subject = await _sessionManager.GetSubjectAsync(session, cancellationToken),
                Status = (await _sessionManager.GetStatusAsync(session, cancellationToken)) is string statusString? statusString.MapeaEnum<Status>():default
            };
            return result;
        }

        /// <summary>
        /// Returns the session for id only when its subject equals subject ordinally; otherwise it
        /// returns null, the same as for an unknown id.
        /// </summary>
        private async Task<object?> FindSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken)
        {
            var session = await _sessionManager.FindByIdAsync(id, cancellationToken);
            if (session is not null && !string.Equals(await _sessionManager.GetSubjectAsync(session, cancellationToken), subject, StringComparison.Ordinal))
            {
                return null;
            }
            return session;
        }

        /// <summary>
        /// Rejects only a null id, so an empty string passes. NotNull lets the compiler treat id as
        /// non-null after a normal return.
        /// </summary>
        private void ValidaId([System.Diagnostics.CodeAnalysis.NotNull] string id)
        {
            var modelState = new ModelStateDictionary();
            if (id == null)
            {
                modelState.AddModelError(string.Empty, "Session id cannot be null.");
                // The error is added under an empty key, so it is a model-level error rather than
                // one tied to a field.
                throw new Mvc.Excepciones.Modelos.ExcepcionModeloNoValido(modelState);
            }
        }

        /// <summary>
        /// NotNull lets callers pass session to MapAsync and DeleteAsync after this call without
        /// null warnings.
        /// </summary>
        private void ValidaExistencia([System.Diagnostics.CodeAnalysis.NotNull] object session)
        {
            if (session is null)
            {
                throw new Mvc.Excepciones.Modelos.ExcepcionModeloNoExiste();
            }
        }

        #endregion Helpers
    }
}
