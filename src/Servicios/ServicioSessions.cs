using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Dalrazo.EF.Collections;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Primitives;
using Dalrazo.Utilidades;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;

namespace Dalrazo.OpenId.Servicios;

/// <summary>
/// Provides methods to manage OpenId sessions
/// </summary>
public class ServicioSessions : IServicioSessions, ILoggable
{
    #region Miembros

    private readonly IServicioLogs _logs;
    private readonly IOpenIdSessionManager _sessionManager;
    private readonly IOpenIdAuthorizationManager _authorizationManager;
    private readonly IOpenIdTokenManager _tokenManager;

    #endregion

    #region Propiedades

    #region IServicioLogs

    /// <summary>
    /// Gets the log service.
    /// </summary>
    public IServicioLogs Logs => _logs;

    #endregion

    #endregion

    #region Constructores y destructor
    /// <summary>
    /// Initializes a new instance of the <see cref="ServicioSessions"/> class.
    /// </summary>
    public ServicioSessions(IServicioLogs logs, IOpenIdSessionManager sessionManager, IOpenIdTokenManager tokenManager, IOpenIdAuthorizationManager authorizationManager)
    {
        // Only logs and the session manager are checked for null here. The token and authorization
        // managers are used only by RemoveSubjectSessionAsync.
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        _tokenManager = tokenManager;
        _authorizationManager = authorizationManager;
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Gets the queryable sessions.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    public Task<IQueryable<Session>> GetSessionsAsync(CancellationToken cancellationToken = default) => TryCatchAsync<IQueryable<Session>>(this, async () =>
    {
        List<Session> sessions = [];
        await foreach (object session in this._sessionManager.ListAsync(cancellationToken: cancellationToken))
        {
            Session mappedSession = await MapAsync(session, cancellationToken);
            sessions.Add(mappedSession);
        }
        // The sessions are already loaded into a list. AsyncQueryable only wraps that in-memory
        // snapshot, so later changes to stored sessions are not reflected.
        return new AsyncQueryable<Session>(sessions.AsQueryable());
    }, TratarExcepcion);


    /// <summary>
    /// Whether a session exists asynchronously.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/> .
    /// </returns>
    public Task<bool> ExistSessionAsync(string id, CancellationToken cancellationToken = default) => TryCatchAsync(this, async () =>
    {
        ValidaId(id);
        // A missing id yields false instead of the not-found error that GetSessionAsync raises.
        return await this._sessionManager.FindByIdAsync(id, cancellationToken) != null;
    }, TratarExcepcion);


    /// <summary>
    /// Gets an existing session asynchronously.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/> .
    /// </returns>
    public Task<Session> GetSessionAsync(string id, CancellationToken cancellationToken = default) => TryCatchAsync<Session>(this, async () =>
    {
        ValidaId(id);
        object session = await this._sessionManager.FindByIdAsync(id, cancellationToken);
        ValidaExistencia(session);
        return await MapAsync(session, cancellationToken);
    }, TratarExcepcion);


    /// <summary>
    /// Removes an existing session asynchronously.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/> .
    /// </returns>
    public Task<Session> RemoveSessionAsync(string id, CancellationToken cancellationToken = default) => TryCatchAsync<Session>(this, async () =>
    {
        ValidaId(id);
        object sessionObject = await this._sessionManager.FindByIdAsync(id, cancellationToken);
        ValidaExistencia(sessionObject);

        // Mapping happens before DeleteAsync so the returned Session holds the values read while
        // the session still existed.
        var session = await MapAsync(sessionObject, cancellationToken);
        await this._sessionManager.DeleteAsync(sessionObject, cancellationToken);
        return session;
    }, TratarExcepcion);


    /// <summary>
    /// Gets the queryable sessions of a subject asynchronously.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/> that represents the asynchronous operation, 
    /// containing the query of the sessions.
    /// </returns>
    public Task<IQueryable<Session>> GetSubjectSessionsAsync(string subject, CancellationToken cancellationToken = default) => TryCatchAsync<IQueryable<Session>>(this, async () =>
    {
        List<Session> sessions = [];
        // This loop reads every session in the store, not only those of the subject.
        await foreach (object session in this._sessionManager.ListAsync(cancellationToken: cancellationToken))
        {
            Session mappedSession = await MapAsync(session, cancellationToken);
            sessions.Add(mappedSession);
        }
        // Every session is mapped before filtering, and the subject comparison runs in memory. A
        // null subject matches sessions whose Subject is null.
        return new AsyncQueryable<Session>(sessions.Where(s => s.Subject == subject).AsQueryable());
    }, TratarExcepcion);


    /// <summary>
    /// Whether a session of a subject exists asynchronously.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/> that represents the asynchronous operation, 
    /// containing the operation result.
    /// </returns>
    public Task<bool> ExistSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default) => TryCatchAsync(this, async () =>
    {
        ValidaId(id);
        object session = await this._sessionManager.FindByIdAsync(id, cancellationToken);
        // The && short-circuits, so GetSubjectAsync is never called with a null session. A missing
        // id returns false instead of throwing.
        return session != null && await this._sessionManager.GetSubjectAsync(session, cancellationToken) == subject;
    }, TratarExcepcion);


    /// <summary>
    /// Gets an existing session of a subject asynchronously.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/> that represents the asynchronous operation, 
    /// containing the operation result: information about the retrieved session.
    /// </returns>
    public Task<Session> GetSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default) => TryCatchAsync<Session>(this, async () =>
    {
        ValidaId(id);
        object sessionObject = await this._sessionManager.FindByIdAsync(id, cancellationToken);
        // Ensure the session returned subject is identical to the logged in user.
        sessionObject = (sessionObject != null) && (await this._sessionManager.GetSubjectAsync(sessionObject, cancellationToken) == subject) ? sessionObject : null;

        // A session that belongs to another subject was set to null above, so it fails here as not
        // found. Callers cannot tell it apart from an id that does not exist.
        ValidaExistencia(sessionObject);
        return await MapAsync(sessionObject, cancellationToken);
    }, TratarExcepcion);


    /// <summary>
    /// Revokes an existing session of a subject asynchronously.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/> that represents the asynchronous operation, 
    /// containing the operation result: information about the revoked session.
    /// </returns>
    public Task<Session> RemoveSubjectSessionAsync(string subject, string id, CancellationToken cancellationToken = default) => TryCatchAsync<Session>(this, async () =>
    {
        ValidaId(id);
        object sessionObject = await this._sessionManager.FindByIdAsync(id, cancellationToken);
        // Ensure the session returned subject is identical to the logged in user.
        sessionObject = (sessionObject != null) && (await this._sessionManager.GetSubjectAsync(sessionObject, cancellationToken) == subject) ? sessionObject : null;

        // A session of another subject was nulled above, so it is rejected as not found before
        // anything is revoked.
        ValidaExistencia(sessionObject);

        // The mapped Session is built before anything is revoked. Its Id is the key used to look
        // up the session's tokens and authorizations below.
        var session = await MapAsync(sessionObject, cancellationToken);

        // Revoke the tokens and the authorizations attached to this session.
        await foreach (object token in this._tokenManager.FindBySessionIdAsync(session.Id, cancellationToken))
        {
            // Tokens are revoked first, then authorizations, and the session itself last. The
            // first false result throws, which stops the loop. Items already revoked stay revoked
            // and the session stays unrevoked.
            bool closed = await this._tokenManager.TryRevokeAsync(token, cancellationToken);
            ValidaCierre(closed);
        }

        // This runs only after every token of the session has been revoked.
        await foreach (object authorization in this._authorizationManager.FindBySessionIdAsync(session.Id, cancellationToken))
        {
            bool closed = await this._authorizationManager.TryRevokeAsync(authorization, cancellationToken);
            ValidaCierre(closed);
        }

        // Revoking the session is the final step, so it only happens once all of its tokens and
        // authorizations are revoked.
        bool revoked = await this._sessionManager.TryRevokeAsync(sessionObject, cancellationToken);
        ValidaCierre(revoked);
        
        return session;
    }, TratarExcepcion);

    #endregion

    #region Private Methods

    /// <summary>
    /// Transforms the exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns>
    /// The <see cref="Exception"/>.
    /// </returns>
    private Exception TratarExcepcion(Exception exception)
    {
        // Validation-type errors that wrap ExcepcionModeloNoValido become service errors.
        // Not-exists and already-exists errors are wrapped again as validation errors of the same
        // kind. Service and dependency errors both become dependency errors. Any other exception
        // becomes a service error.
        return exception switch
        {
            ExcepcionDeModelo => this.CrearYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion validacion => validacion.InnerException switch
            {
                ExcepcionModeloNoValido => this.CrearYRegistraExcepcionDeServicio(exception),
                ExcepcionModeloNoExiste => 
                    this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
                ExcepcionModeloYaExiste => 
                    this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
                _ => this.CrearYRegistraExcepcionDeValidacion(exception)
            },
            ExcepcionDeServicio => this.CrearYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia => this.CrearYRegistraExcepcionDeDependencia(exception),
            _ => this.CrearYRegistraExcepcionDeServicio(exception),
        };
    }


    /// <summary>
    /// Maps the asynchronous.
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="cancellationToken">The cancellationToken.</param>
    /// <returns>
    /// The <see cref="Task" />.
    /// </returns>
    private async Task<Session> MapAsync(object session, CancellationToken cancellationToken)
    {
        // The location is read once and then copied field by field into the domain GeoLocation
        // type.
        OpenIddict.Abstractions.Primitives.GeoLocation geoLocation = await this._sessionManager.GetGeoLocationAsync(session, cancellationToken);
        return new Session()
        {
            Id = await this._sessionManager.GetIdAsync(session, cancellationToken),
            ApplicationId = await this._sessionManager.GetApplicationIdAsync(session, cancellationToken),
            ProviderName = await this._sessionManager.GetProviderNameAsync(session, cancellationToken),
            Application = null,
            CreationDate = (await this._sessionManager.GetCreationDateAsync(session, cancellationToken))!.Value,
            RedemptionDate = await this._sessionManager.GetRedemptionDateAsync(session, cancellationToken),
            ExpirationDate = await this._sessionManager.GetExpirationDateAsync(session, cancellationToken),
            Subject = await this._sessionManager.GetSubjectAsync(session, cancellationToken),
            Status = (await this._sessionManager.GetStatusAsync(session, cancellationToken))?.MapeaEnum<Status>() ?? default,
            GeoLocation = new OpenId.Modelos.Dominio.GeoLocation()
            {
                Country = geoLocation.Country,
                City = geoLocation.City,
                Latitude = geoLocation.Latitude,
                Longitude = geoLocation.Longitude,
                IpAddress = geoLocation.IpAddress,
                Isp = geoLocation.Isp,
                ZipCode = geoLocation.ZipCode,
                Region = geoLocation.Region
            },
            UserAgent = await this._sessionManager.GetUserAgentAsync(session, cancellationToken)
        };
    }

    /// <summary>
    /// Valida the identifier
    /// </summary>
    /// <param name="id">The identifier of the session.</param>
    private void ValidaId([NotNull] string id)
    {
        ModelStateDictionary modelState = new();
        // Only null is rejected. An empty or whitespace id still reaches FindByIdAsync and ends up
        // as not found.
        if (id == null)
        {
            modelState.AddModelError(string.Empty, "Session id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Valida the existence of a session 
    /// </summary>
    /// <param name="session">The session.</param>
    /// <exception cref="ExcepcionModeloNoExiste"></exception>
    private void ValidaExistencia([NotNull] object? session)
    {
        // The NotNull attribute lets the compiler treat the session as non-null after this call
        // returns.
        if (session == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }


    /// <summary>
    /// Valida the closure of a session.
    /// </summary>
    /// <param name="closed">if set to <c>true</c> [closed].</param>
    /// <exception cref="ExcepcionModeloNoExiste"></exception>
    private void ValidaCierre(bool closed)
    {
        // A false result from TryRevokeAsync is reported as ExcepcionModeloNoExiste, the same as a
        // missing session.
        if (!closed)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
    #endregion
}
