/*
 * Manages OpenId client applications stored through the database broker, and pairs each one with
 * its own user account. Creation hashes the client secret, validates the model, builds a user with
 * a profile and an "application" claim, then creates the user and inserts the application inside
 * one unit-of-work call before publishing a created event. Updates reload the stored row, keep its
 * user id fixed, rotate the concurrency token, copy a changed display name into the user's profile
 * and publish an updated event. Removal deletes the application and then its user. Every public
 * method runs inside TryCatch or TryCatchAsync, and TratarExcepcion maps any failure into the
 * layered exception types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Mvc.Extensiones;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;

using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;

using Dalrazo.Bd.Servicios;
using Dalrazo.Eventos;

using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Eventos;

using System.Diagnostics.CodeAnalysis;

namespace Dalrazo.OpenId.Servicios.Dominio;
/// <summary>
/// TUser needs a parameterless constructor because CreateApplicationAsync builds the application's
/// user with new TUser(). It must derive from User&lt;TUser&gt; so that it exposes Email, UserName,
/// Profile and Claims.
/// </summary>
public class ServicioApplications<TUser> : IServicioApplications<TUser>, ILoggable
    where TUser : User<TUser>, new()
{
    private readonly IServicioLogs _logs;
    private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;
    private readonly IServicioUsers<TUser> _servicioUsers;
    private readonly IServicioUserProfiles<TUser> _servicioUserProfiles;
    private readonly IPasswordHasher<TUser> _passwordHasher;
    private readonly IUnidadDeTrabajo _unidadDeTrabajo;
    private readonly IBrokerEventosInternos _brokerEventosInternos;
    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="ServicioApplications{TUser}"/>.
    /// </summary>
    /// <param name="logs">Servicio de logs.</param>
    /// <param name="baseDeDatos">BD.</param>
    /// <param name="servicioUsers">Servicio de usuarios.</param>
    /// <param name="servicioUserProfiles">Servicio de perfiles de usuario.</param>
    /// <param name="passwordHasher">servicio para derivar contraseñas.</param>
    /// <param name="unidadDeTrabajo">Unidad de trabajo.</param>
    /// <param name="brokerEventosInternos">BrokerEventosInternos.</param>
    /// <exception cref="ArgumentNullException"><paramref name="logs"/> es nulo.
    /// <para>- ó -</para>
    /// <paramref name="baseDeDatos"/> es nulo.
    /// <para>- ó -</para>
    /// <paramref name="servicioUsers"/> es nulo.
    /// </exception>
    public ServicioApplications
    (
        IServicioLogs logs,
        IBrokerBaseDeDatos<TUser> baseDeDatos,
        IServicioUsers<TUser> servicioUsers,
        IServicioUserProfiles<TUser> servicioUserProfiles,
        IPasswordHasher<TUser> passwordHasher,
        IUnidadDeTrabajo unidadDeTrabajo,
        IBrokerEventosInternos brokerEventosInternos
    )
    {
        // Only logs, baseDeDatos and servicioUsers are null-checked. The other four dependencies
        // are stored exactly as received.
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _baseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
        _servicioUsers = servicioUsers ?? throw new ArgumentNullException(nameof(servicioUsers));
        _servicioUserProfiles = servicioUserProfiles;
        _passwordHasher = passwordHasher;
        _unidadDeTrabajo = unidadDeTrabajo;
        _brokerEventosInternos = brokerEventosInternos;
    }

    public IServicioLogs Logs => _logs;

    /// <summary>
    /// The query runs with AsNoTracking, so the returned entities are detached. The wrapper only
    /// covers building the query, not the caller's later enumeration of it.
    /// </summary>
    public IQueryable<Application<TUser>> GetApplications()
    {
        return this.TryCatch<IQueryable<Application<TUser>>>(
            () => _baseDeDatos.Applications.AsNoTracking(),
            TratarExcepcion
        );
    }

    public Task<Application<TUser>> CreateApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default)
    {
        // Passing a null secret leaves ClientSecretHash null. ValidaModelo then rejects the call
        // for a Confidential client but accepts a Public one.
        return CreateApplicationAsync(application, clientSecret: null, cancellationToken);
    }

    public Task<Application<TUser>> CreateApplicationAsync([NotNull] Application<TUser> application, string clientSecret, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<Application<TUser>>(
            async () =>
            {
                // Hashing has to come before ValidaModelo, because validation decides the Public
                // and Confidential secret rules from ClientSecretHash. Any hash already on the
                // object is overwritten, and a null secret clears it.
                application.ClientSecretHash = clientSecret == null ? 
                    null : 
                    _passwordHasher.HashPassword(default!, clientSecret);

                ValidaModelo(application);

                // The account names are derived from the application's Id as it is before the
                // insert. For example, Id "abc" gives Email "app@abc" and UserName "@app_abc".
                TUser user = new TUser()
                {
                    Email = $"app@{application.Id}",
                    UserName = $"@app_{application.Id}"
                };

                // The profile name mirrors DisplayName. _UpdateApplicationAsync keeps the two in
                // step when the display name later changes.
                user.Profile = new UserProfile<TUser>()
                {
                    UserId = user.Id,
                    User = user,
                    Name = application.DisplayName
                };

                // A single claim of type "application", whose value is the application Id, ties
                // the user back to its application.
                user.Claims = new List<UserClaim<TUser>>
                {
                    new UserClaim<TUser>
                    {
                        UserId = user.Id,
                        User = user,
                        ClaimType = "application",
                        ClaimValue = application.Id
                    }
                };

                // User creation and application insert run together in one EjecutaAsync call.
                // UserId is taken from the user that CreateUserAsync returns, not from the locally
                // built object.
                Application<TUser> result = await _unidadDeTrabajo.EjecutaAsync(
                    async () =>
                    {
                        user = await _servicioUsers.CreateUserAsync(user, cancellationToken).ConfigureAwait(false);
                        application.UserId = user.Id;

                        return await _baseDeDatos.InsertApplicationAsync(application, cancellationToken);
                    }
                );

                // The event is published only after the unit of work has completed, and its fields
                // are copied from the inserted result. A failure while publishing still goes
                // through TratarExcepcion, even though the rows are already written by then.
                await _brokerEventosInternos.PublishAsync(
                    new EventoApplicationCreated()
                    {
                        Id = result.Id,
                        ApplicationType = result.ApplicationType,
                        ClientId = result.ClientId,
                        ClientType = result.ClientType,
                        DisplayName = result.DisplayName,
                        PostLogoutRedirectUris = result.PostLogoutRedirectUris,
                        Properties = result.Properties,
                        RedirectUris = result.RedirectUris,
                        Requirements = result.Requirements,
                        Settings = result.Settings,
                        Image = result.Image,
                        UserId = result.UserId,
                        BackchannelLogoutUris = result.BackchannelLogoutUris
                    }
                );

                return result;
            },
            exception => TratarExcepcion(exception)
        );
    }

    public Task<bool> ExistApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<bool>(
            async () =>
            {
                // Only a null id is rejected. An empty string passes validation and simply yields
                // false.
                ValidaId(id);

                return await _baseDeDatos
                    .Applications
                    .AsNoTracking()
                    .Where(a => a.Id == id)
                    .AnyAsync(cancellationToken)
                    .ConfigureAwait(false);
            },
            TratarExcepcion
        );
    }

    public Task<Application<TUser>?> GetApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<Application<TUser>?>(
            async () =>
            {
                ValidaId(id);

                // The row is read without tracking, and a missing row becomes
                // ExcepcionModeloNoExiste. The method therefore never returns null despite its
                // nullable signature.
                Application<TUser>? result = await _baseDeDatos
                    .Applications
                    .AsNoTracking()
                    .FirstOrDefaultAsync(a => a.Id == id, cancellationToken)
                    .ConfigureAwait(false);

                ValidaExistencia(result);

                return result;
            },
            TratarExcepcion
        );
    }

    public Task<Application<TUser>> RemoveApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<Application<TUser>>(
            async() =>
            {
                ValidaId(id);

                // The application is loaded first so that an unknown id fails before
                // DeleteApplicationAsync is called, and so that UserId is available afterwards.
                Application<TUser>? result = await _baseDeDatos
                  .Applications
                  .AsNoTracking()
                  .FirstOrDefaultAsync(a => a.Id == id, cancellationToken)
                  .ConfigureAwait(false);

                ValidaExistencia(result);

                result = await _baseDeDatos.DeleteApplicationAsync(result, cancellationToken);

                // The broker's returned value is checked again. A null result is reported as not
                // existing.
                ValidaExistencia(result);

                // Eliminamos el usuario
                if (result.UserId != null)
                {
                    // The linked user is removed after the application row, and only when UserId
                    // is set. This call runs outside any unit of work.
                    await _servicioUsers.RemoveUserAsync(result.UserId, cancellationToken);
                }

                return result;
            },
            TratarExcepcion
        );
    }

    public Task<Application<TUser>> UpdateApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<Application<TUser>>(
            () =>
            {
                // The secret is left untouched here, so the caller's existing ClientSecretHash
                // must already satisfy the Public and Confidential rules in ValidaModelo.
                return _UpdateApplicationAsync(application, cancellationToken);
            },
            TratarExcepcion
        );
    }

    public Task<Application<TUser>> UpdateApplicationAsync([NotNull] Application<TUser> application, string clientSecret, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<Application<TUser>>(
            () =>
            {
                // The new hash replaces the old one before validation. A null secret clears the
                // hash, which ValidaModelo then rejects for a Confidential client.
                application.ClientSecretHash = clientSecret == null ?
                    null :
                    _passwordHasher.HashPassword(default!, clientSecret);

                return _UpdateApplicationAsync(application, cancellationToken);
            },
            TratarExcepcion
        );
    }

    /// <summary>
    /// Actualiza una aplicación previamente existente.
    /// </summary>
    /// <param name="application">Application a actualizar.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>
    /// Application actualizado.
    /// </returns>
    /// <exception cref="ExcepcionDeModelo">
    /// Cuando <paramref name="application"/> es nulo o no supera la validación de datos.
    /// <para>-ó-</para>
    /// Cuando no existe ninguna <see cref="Application{TUser}"/> con el Id proporcionado.
    /// </exception>
    /// <exception cref="ExcepcionDeServicio">
    /// Cuando se produzca una excepción al actualizar la <see cref="Application{TUser}"/>.
    /// </exception>
    /// <exception cref="ExcepcionDeDependencia">
    /// Cuando se produzca una excepción en alguna de las dependencias que no sea <see cref="ExcepcionDeModelo"/>.
    /// </exception>
    /// <exception cref="ExcepcionDeValidacion">
    /// Cuando no se cumple algunas reglas de valocación del servicio.
    /// </exception>
    private async Task<Application<TUser>> _UpdateApplicationAsync(Application<TUser> application, CancellationToken cancellationToken = default)
    {
        // ValidaModelo runs first, so a null application is reported before its Id is read.
        ValidaModelo(application);
        ValidaId(application.Id);
        Application<TUser>? oldApplication = await _baseDeDatos
            .Applications.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == application.Id, cancellationToken)
            .ConfigureAwait(false);
        // The stored copy is needed both to check that UserId is unchanged and to detect a change
        // of display name.
        ValidaExistencia(oldApplication);
        // The incoming UserId must be non-null and equal to the stored one. For example, stored
        // "u1" with incoming null or "u2" is rejected.
        ValidaUserId(oldApplication.UserId, application.UserId);

        // The expected token is taken from the caller's copy, so an update based on a stale copy
        // does not match the stored token.
        string? concurrencyToken = application.ConcurrencyToken;
        // A fresh GUID is written into the object before the update, so the saved row carries a
        // new token.
        application.ConcurrencyToken = Guid.NewGuid().ToString();

        // The broker receives the new row together with the expected old token. A null result is
        // reported as ExcepcionModeloNoExiste.
        Application<TUser>? result = await _baseDeDatos
            .UpdateApplicationAsync(application, concurrencyToken, cancellationToken);
        ValidaExistencia(result);

        // The profile is only touched when the display name differs between the stored row and the
        // updated result, and it is looked up by the result's UserId.
        if (oldApplication.DisplayName != result.DisplayName)
        {
            UserProfile<TUser>? userProfile = await _servicioUserProfiles
                .GetUserProfiles()
                .FirstOrDefaultAsync(p => p.UserId == result.UserId, cancellationToken);

            if (userProfile == null)
            {
                // This exception is not one of the layered types, so TratarExcepcion maps it
                // through its default case to a service exception. The application row has already
                // been updated by this point.
                throw new InvalidOperationException($"No se encontró el perfil de usuario para la aplicación con Id '{result.Id}'.");
            }

            userProfile.Name = result.DisplayName;

            await _servicioUserProfiles.UpdateUserProfileAsync(userProfile, cancellationToken);
        }

        // The event fields are copied from the caller's application object rather than from the
        // broker's result.
        await _brokerEventosInternos.PublishAsync(
            new EventoApplicationUpdated()
            {
                Id = application.Id,
                ApplicationType = application.ApplicationType,
                ClientId = application.ClientId,
                ClientType = application.ClientType,
                DisplayName = application.DisplayName,
                PostLogoutRedirectUris = application.PostLogoutRedirectUris,
                Properties = application.Properties,
                RedirectUris = application.RedirectUris,
                Requirements = application.Requirements,
                Settings = application.Settings,
                Image = application.Image,
                UserId = application.UserId,
                BackchannelLogoutUris = application.BackchannelLogoutUris
            }
        );

        return result;
    }
    /// <summary>
    /// Trata la excepción recibida y crea la excepción a registrar.
    /// </summary>
    /// <param name="exception">Excepción recibida.</param>
    /// <returns>
    /// Excepción a registrar.
    /// </returns>
    private Exception TratarExcepcion(Exception exception)
    {
        Exception creaExcepcion;
        // Cases are tested top to bottom, and the first matching type decides the mapping.
        switch (exception)
        {
            case ExcepcionDeModelo _:
                // A model exception is reported as a validation exception.
                creaExcepcion = this.CreaYRegistraExcepcionDeValidacion(exception);
                break;

            case ExcepcionDeValidacion validacion:
                // The inner exception decides the outcome. An invalid model becomes a service
                // exception, while a missing model or an already existing model is re-wrapped
                // around the whole validation exception and then reported as validation.
                if (validacion.InnerException is ExcepcionModeloNoValido)
                {
                    creaExcepcion = this.CreaYRegistraExcepcionDeServicio(exception);
                }
                else if (validacion.InnerException is ExcepcionModeloNoExiste)
                {
                    creaExcepcion = this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloNoExiste(exception)
                    );
                }
                else if (validacion.InnerException is ExcepcionModeloYaExiste)
                {
                    creaExcepcion = this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloYaExiste(exception)
                    );
                }
                else
                {
                    creaExcepcion = this.CreaYRegistraExcepcionDeValidacion(exception);
                }
                break;

            case ExcepcionDeServicio _:
                // Service exceptions are promoted to dependency exceptions.
                creaExcepcion = this.CreaYRegistraExcepcionDeDependencia(exception);
                break;

            case ExcepcionDeDependencia _:
                // Dependency exceptions keep their category and are re-created and logged as
                // dependency exceptions.
                creaExcepcion = this.CreaYRegistraExcepcionDeDependencia(exception);
                break;

            default:
                // Any other type, such as the InvalidOperationException for a missing profile,
                // ends up as a service exception.
                creaExcepcion = this.CreaYRegistraExcepcionDeServicio(exception);
                break;
        }
        return creaExcepcion;
    }
    #region Validaciones
    private void ValidaModelo
    (
        [NotNull]
            Application<TUser>? application
    )
    {
        // The collection expression creates an empty dictionary that gathers every field error
        // before one exception is thrown.
        ModelStateDictionary modelState = [];
        if (application == null)
        {
            // A null application throws immediately, because none of the field checks could run
            // without it.
            modelState.AddModelError(string.Empty, "Application cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }

        // A ClientId that is null, empty or whitespace is recorded against the ClientId key.
        if (string.IsNullOrWhiteSpace(application.ClientId))
        {
            modelState.AddModelError(nameof(application.ClientId), $"{nameof(application.ClientId)} cannot be null or empty.");
        }

        // A Public client must have no hash. For example, Public with a non-blank hash is
        // rejected.
        if (application.ClientType == ClientType.Public && !string.IsNullOrWhiteSpace(application.ClientSecretHash))
        {
            modelState.AddModelError(nameof(application.ClientSecretHash), "Public applications cannot have a ClientSecret.");
        }

        // A Confidential client must have a hash. For example, Confidential with a null hash is
        // rejected. No other client type is checked against the secret.
        if (application.ClientType == ClientType.Confidential && string.IsNullOrWhiteSpace(application.ClientSecretHash))
        {
            modelState.AddModelError(nameof(application.ClientSecretHash), "Confidential applications must have a ClientSecret.");
        }

        // All collected errors are reported together in a single exception.
        if (modelState.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelState, null);
        }
    }

    private void ValidaId(
        [NotNull]
            string? id
    )
    {
        ModelStateDictionary modelState = [];
        // Only null is rejected. Empty and whitespace ids pass this check.
        if (id == null)
        {
            modelState.AddModelError(string.Empty, "Application id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    private void ValidaUserId
    (
        string? oldUserId,
        [NotNull]
            string? newUserId
    )
    {
        ModelStateDictionary modelState = [];
        // A null new UserId is rejected even when the stored one is also null. Any difference,
        // including a change from null to a value, is rejected as well.
        if (newUserId == null || newUserId != oldUserId)
        {
            modelState.AddModelError(string.Empty, "User id cannot be changed.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    private void ValidaExistencia(
        [NotNull]
            object? application
    )
    {
        // The parameter is typed as object so the check works for any model, and [NotNull] lets
        // callers use the value as non-null after it returns.
        if (application == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
    #endregion
}
