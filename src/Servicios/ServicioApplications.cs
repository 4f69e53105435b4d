/*
 * Provides create, read, update, delete and list operations for OAuth/OpenID Connect client
 * applications on top of an application manager, translating between the domain Application model
 * and the manager's descriptors and stored objects. Each public method runs its body through
 * TryCatchAsync with TratarExcepcion as the handler, which sorts thrown exceptions into
 * validation, service or dependency exceptions. Create and update also keep a companion Identity
 * user named "[Bot]_" plus the client id, whose id is stored in the application settings under
 * "userid". While that user is created or renamed, the injected UserManager's validator list is
 * cleared and then restored. Map builds descriptors for writes, MapAsync reads stored objects
 * back, and the Valida helpers throw the model exceptions that TratarExcepcion classifies.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.EF.Collections;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Exceptions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Utilidades;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;

namespace Dalrazo.OpenId.Servicios;

/// <summary>
/// Servicio para gestión de aplicaciones cliente OAuth/OpenID Connect.
/// </summary>
/// <typeparam name="TUser">Tipo usuario.</typeparam>
/// <param name="logs">Servicio para gestión de logs.</param>        
/// <param name="applicationManager">Manager para gestión de aplicaciones cliente.</param>
/// <param name="userManager">Manager para gestión de usuarios</param>
public class ServicioApplications<TUser>(
                        Dalrazo.Mvc.Servicios.Logs.IServicioLogs logs,
                        IOpenIdApplicationManager applicationManager,
                        UserManager<TUser> userManager) :
                        IServicioApplications, Dalrazo.Mvc.Servicios.ILoggable where TUser : class
{
    /// <summary>
    /// Returns the same instance held in _logs, whose initializer throws on a null argument.
    /// </summary>
    public Dalrazo.Mvc.Servicios.Logs.IServicioLogs Logs => _logs;

    private readonly Dalrazo.Mvc.Servicios.Logs.IServicioLogs _logs = logs ?? throw new ArgumentNullException(nameof(logs));

    private readonly Dalrazo.OpenId.OpenIddict.Abstractions.Managers.IOpenIdApplicationManager _applicationManager = applicationManager ?? throw new ArgumentNullException(nameof(applicationManager));

    /// <summary>
    /// Create and update use this manager for the bot user and temporarily empty its shared
    /// UserValidators list.
    /// </summary>
    private readonly UserManager<TUser> _userManager = userManager;        

    /// <summary>
    /// Enumerates every stored application, maps each one with MapAsync (a dozen manager calls per
    /// application), and wraps the resulting list in AsyncQueryable. Any filter or paging a caller
    /// applies therefore runs over the fully loaded in-memory list, not in the store. ClientSecret
    /// is null in every result because MapAsync never reads it.
    /// </summary>
    public async Task<IQueryable<Dalrazo.OpenId.Modelos.Dominio.Application>> GetApplicationsAsync(CancellationToken cancellationToken = default)
    {
        return await TryCatchAsync(this, async () =>
        {
            List<Dalrazo.OpenId.Modelos.Dominio.Application> v = [];

            await foreach (object i in _applicationManager.ListAsync(cancellationToken: cancellationToken))
            {
                Dalrazo.OpenId.Modelos.Dominio.Application application = await MapAsync(i, cancellationToken);
                v.Add(application);
            }

            return new AsyncQueryable<Dalrazo.OpenId.Modelos.Dominio.Application>(v.AsQueryable());
        }, TratarExcepcion);
    }

    /// <summary>
    /// Validates, maps, creates the bot user, stores its id in the descriptor, then creates the
    /// application. The returned object is the caller's own instance with only Id filled in, so
    /// values normalized by the store are not reflected in it.
    /// </summary>
    public async Task<Dalrazo.OpenId.Modelos.Dominio.Application> CreateApplicationAsync(Dalrazo.OpenId.Modelos.Dominio.Application application, CancellationToken cancellationToken = default)
    {
        return await TryCatchAsync(this, async () =>
        {
            // Runs before anything is written, so an invalid model never leaves a bot user behind.
            ValidaModelo(application);

            OpenIdApplicationDescriptor applicationDescriptor = Map(application);

            // Create a user for the application first.
            List<IUserValidator<TUser>> validators = [.. _userManager.UserValidators];

            // The validators are copied first so they can be re-added after CreateAsync. Clearing
            // them lets the "[Bot]_" name through validators such as Identity's default user-name
            // character check, which would reject the brackets.
            _userManager.UserValidators.Clear();

            // TUser is only constrained to class, so a user type without a public parameterless
            // constructor fails here at runtime.
            TUser user = Activator.CreateInstance<TUser>();
            // For a client id of "portal", the user name becomes "[Bot]_portal".
            await _userManager.SetUserNameAsync(user, $"[Bot]_{applicationDescriptor.ClientId}");

            IdentityResult result = await _userManager.CreateAsync(user);

            foreach (IUserValidator<TUser> validator in validators)
            {
                _userManager.UserValidators.Add(validator);
            }

            // The result is checked only after the validators are restored, so a failed creation
            // still leaves the validator list as it was.
            if (!result.Succeeded)
            {
                throw new InvalidOperationException($"Failed to create user for client {applicationDescriptor.ClientId}");
            }
            string userId = await _userManager.GetUserIdAsync(user);
            // The bot user's id is stored in the application settings under "userid".
            // UpdateApplicationAsync reads this key to find the user again. The user is created
            // before the application, so if the application creation fails afterwards, the bot
            // user is deleted again.
            applicationDescriptor.Settings["userid"] = userId;

            object applicationObject;
            try
            {
                applicationObject = await _applicationManager.CreateAsync(applicationDescriptor, cancellationToken);
            }
            catch
            {
                await _userManager.DeleteAsync(user);
                // A bare throw rethrows the manager's original exception, so TratarExcepcion
                // classifies that failure and not the cleanup.
                throw;
            }
            // The id is read back from the stored object because the store assigns it during
            // CreateAsync.
            application.Id = await _applicationManager.GetIdAsync(applicationObject, cancellationToken);

            return application;
        }, TratarExcepcion);
    }

    /// <summary>
    /// A null id raises ExcepcionModeloNoValido. Otherwise, an unknown id returns false instead of
    /// throwing.
    /// </summary>
    public async Task<bool> ExistApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return await TryCatchAsync(this, async () =>
        {
            ValidaId(id);

            return await _applicationManager.FindByIdAsync(id, cancellationToken) is not null;
        }, TratarExcepcion);
    }

    /// <summary>
    /// Unlike ExistApplicationAsync, an unknown id throws ExcepcionModeloNoExiste through
    /// ValidaExistencia, which TratarExcepcion then converts.
    /// </summary>
    public async Task<Dalrazo.OpenId.Modelos.Dominio.Application> GetApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return await TryCatchAsync(this, async () =>
        {
            ValidaId(id);

            object applicationObject = await _applicationManager.FindByIdAsync(id, cancellationToken);

            ValidaExistencia(applicationObject);

            return await MapAsync(applicationObject, cancellationToken);
        }, TratarExcepcion);
    }

    /// <summary>
    /// The application is mapped before DeleteAsync so that the returned snapshot reflects what was
    /// stored at removal. Only the application is deleted; the user referenced by its "userid"
    /// setting stays.
    /// </summary>
    public async Task<Dalrazo.OpenId.Modelos.Dominio.Application> RemoveApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return await TryCatchAsync(this, async () =>
        {
            ValidaId(id);

            object applicationObject = await _applicationManager.FindByIdAsync(id, cancellationToken);

            ValidaExistencia(applicationObject);

            Dalrazo.OpenId.Modelos.Dominio.Application result = await MapAsync(applicationObject, cancellationToken);

            await _applicationManager.DeleteAsync(applicationObject, cancellationToken);

            return result;
        }, TratarExcepcion);
    }

    /// <summary>
    /// Rebuilds the whole descriptor from the incoming model and ensures a bot user exists: it
    /// creates one when the stored settings lack "userid", and otherwise renames the recorded user
    /// to match the possibly changed client id. Because MapAsync returns a null ClientSecret, a
    /// non-public model read through GetApplicationAsync fails ValidaModelo here unless the caller
    /// sets the secret again.
    /// </summary>
    public async Task<Dalrazo.OpenId.Modelos.Dominio.Application> UpdateApplicationAsync(Dalrazo.OpenId.Modelos.Dominio.Application application, CancellationToken cancellationToken = default)
    {
        return await TryCatchAsync(this, async () =>
        {
            ValidaModelo(application);
            // ValidaModelo runs first, so a null model throws before application.Id is read.
            ValidaId(application.Id);

            object applicationObject = await _applicationManager.FindByIdAsync(application.Id, cancellationToken);

            ValidaExistencia(applicationObject);

            // This descriptor's settings start with at most the "image" key; "userid" is added
            // further down before the update is written.
            OpenIdApplicationDescriptor applicationDescriptor = Map(application);

            // When no "userid" is recorded, a new bot user is created in the same way as in
            // CreateApplicationAsync.
            if (!(await _applicationManager.GetSettingsAsync(applicationObject)).TryGetValue("userid", out string userId))
            {
                // Create user
                List<IUserValidator<TUser>> validators = [.. _userManager.UserValidators];

                _userManager.UserValidators.Clear();

                TUser user = Activator.CreateInstance<TUser>();

                await _userManager.SetUserNameAsync(user, $"[Bot]_{applicationDescriptor.ClientId}");

                IdentityResult result = await _userManager.CreateAsync(user);

                foreach (IUserValidator<TUser> validator in validators)
                {
                    _userManager.UserValidators.Add(validator);
                }

                if (!result.Succeeded)
                {
                    throw new InvalidOperationException($"Failed to create user for client {applicationDescriptor.ClientId}");
                }
                userId = await _userManager.GetUserIdAsync(user);
            }
            else
            {
                // A recorded id that no longer resolves to a user makes the update fail rather
                // than create a replacement.
                if (await _userManager.FindByIdAsync(userId) is TUser user)
                {
                    List<IUserValidator<TUser>> validators = [.. _userManager.UserValidators];

                    _userManager.UserValidators.Clear();

                    // In Identity, SetUserNameAsync also validates and saves the user, so the
                    // validators are cleared around it and its result is checked.
                    IdentityResult result = await _userManager.SetUserNameAsync(user, $"[Bot]_{applicationDescriptor.ClientId}");

                    foreach (IUserValidator<TUser> validator in validators)
                    {
                        _userManager.UserValidators.Add(validator);
                    }

                    if (!result.Succeeded)
                    {
                        throw new InvalidOperationException($"Failed to update user for client {applicationDescriptor.ClientId}");
                    }
                }
                else
                {
                    throw new InvalidOperationException($"User with ID {userId} not found for client {applicationDescriptor.ClientId}");
                }
            }

            // Written back on both paths because the descriptor from Map carries no "userid" of
            // its own.
            applicationDescriptor.Settings["userid"] = userId;

            await _applicationManager.UpdateAsync(applicationObject, applicationDescriptor, cancellationToken);

            // Returns the caller's instance unchanged, including whatever ClientSecret it carried.
            return application;
        }, TratarExcepcion);
    }    

    #region Métodos privados.

    /// <summary>
    /// The switch arms are tested in order, so an exception matching an earlier type never reaches
    /// a later arm. A validation exception is inspected by its inner exception: an inner
    /// ExcepcionModeloNoValido becomes a service exception, while inner not-exists or
    /// already-exists errors are rewrapped into new exceptions of those kinds around the original.
    /// Anything unrecognized, such as the InvalidOperationException from bot-user handling or a
    /// UriFormatException from Map, becomes a service exception.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        return exception switch
        {
            ExcepcionDeModelo _ => CrearYRegistraExcepcionDeValidacion<ServicioApplications<TUser>>(this, exception),
            ExcepcionDeValidacion validacion =>
                validacion.InnerException is ExcepcionModeloNoValido ?
                    CrearYRegistraExcepcionDeServicio<ServicioApplications<TUser>>(this, exception) :
                    validacion.InnerException is ExcepcionModeloNoExiste ?
                        CrearYRegistraExcepcionDeValidacion<ServicioApplications<TUser>>(
                            this,
                            new ExcepcionModeloNoExiste(exception)) :
                        validacion.InnerException is ExcepcionModeloYaExiste ?
                            CrearYRegistraExcepcionDeValidacion<ServicioApplications<TUser>>(
                                this,
                                new ExcepcionModeloYaExiste(exception)) :
                            CrearYRegistraExcepcionDeValidacion<ServicioApplications<TUser>>(this, exception),
            ExcepcionDeServicio _ => CrearYRegistraExcepcionDeDependencia<ServicioApplications<TUser>>(this, exception),
            ExcepcionDeDependencia _ => CrearYRegistraExcepcionDeDependencia<ServicioApplications<TUser>>(this, exception),
            _ => CrearYRegistraExcepcionDeServicio<ServicioApplications<TUser>>(this, exception)
        };
    }    

    /// <summary>
    /// Enum values go through ValorEnum, and a null BackchannelLogoutSessionRequired becomes false.
    /// Null collections are skipped. Each URI string is parsed with new Uri, which throws
    /// UriFormatException for relative or malformed values. Each culture name is parsed with new
    /// CultureInfo, which throws CultureNotFoundException for unknown names.
    /// </summary>
    private OpenIdApplicationDescriptor Map(Dalrazo.OpenId.Modelos.Dominio.Application application)
    {
        OpenIdApplicationDescriptor applicationDescriptor = new()
        {
            ApplicationType = application.ApplicationType.ValorEnum(),
            ClientId = application.ClientId,
            ClientSecret = application.ClientSecret,
            ClientType = application.ClientType.ValorEnum(),
            DisplayName = application.DisplayName,
            ConsentType = application.ConsentType.ValorEnum(),
            BackchannelLogoutSessionRequired = application.BackchannelLogoutSessionRequired ?? false
        };

        // MapAsync reads this same "image" key back into Application.Image.
        if (application.Image is not null)
        {
            applicationDescriptor.Settings.Add("image", application.Image);
        }

        if (application.DisplayNames is not null)
        {
            foreach (Dalrazo.OpenId.Modelos.Dominio.LocalizedString displayName in application.DisplayNames)
            {
                applicationDescriptor.DisplayNames.Add(new CultureInfo(displayName.Culture), displayName.Value);
            }
        }

        if (application.Permissions is not null)
        {
            foreach (string permission in application.Permissions)
            {
                applicationDescriptor.Permissions.Add(permission);
            }
        }

        if (application.RedirectUris is not null)
        {
            foreach (string redirectUri in application.RedirectUris)
            {
                applicationDescriptor.RedirectUris.Add(new Uri(redirectUri));
            }
        }

        if (application.PostLogoutRedirectUris is not null)
        {
            foreach (string postLogoutRedirectUri in application.PostLogoutRedirectUris)
            {
                applicationDescriptor.PostLogoutRedirectUris.Add(new Uri(postLogoutRedirectUri));
            }
        }

        if (application.BackchannelLogoutUris is not null)
        {
            foreach (string backchannelLogoutUri in application.BackchannelLogoutUris)
            {
                applicationDescriptor.BackchannelLogoutUris.Add(new Uri(backchannelLogoutUri));
            }
        }

        return applicationDescriptor;
    }

    /// <summary>
    /// Builds the domain model with one manager call per property. Missing enum values fall back to
    /// defaults: a stored client type of null becomes ClientType.Public, a null application type
    /// becomes Web, and a null consent type becomes Explicit. ClientSecret is always set to null.
    /// Culture names come from CultureInfo.Name, so they parse again in Map.
    /// </summary>
    private async Task<Dalrazo.OpenId.Modelos.Dominio.Application> MapAsync(object application, CancellationToken cancellationToken)
    {
        return new Dalrazo.OpenId.Modelos.Dominio.Application()
        {
            Id = await _applicationManager.GetIdAsync(application, cancellationToken),
            ApplicationType = (await _applicationManager.GetApplicationTypeAsync(application, cancellationToken))?.MapeaEnum<ApplicationType>() ?? ApplicationType.Web,
            ClientId = (await _applicationManager.GetClientIdAsync(application, cancellationToken))!,
            ClientSecret = null,
            ClientType = (await _applicationManager.GetClientTypeAsync(application, cancellationToken))?.MapeaEnum<ClientType>() ?? ClientType.Public,
            DisplayName = await _applicationManager.GetDisplayNameAsync(application, cancellationToken),
            DisplayNames = (await _applicationManager.GetDisplayNamesAsync(application, cancellationToken)).Select(kv => new Dalrazo.OpenId.Modelos.Dominio.LocalizedString()
            {
                Culture = kv.Key.Name,
                Value = kv.Value
            }).ToArray(),
            ConsentType = (await _applicationManager.GetConsentTypeAsync(application, cancellationToken))?.MapeaEnum<ConsentType>() ?? ConsentType.Explicit,
            Permissions = [.. await _applicationManager.GetPermissionsAsync(application, cancellationToken)],
            Image = (await _applicationManager.GetSettingsAsync(application, cancellationToken)).TryGetValue("image", out string? image) ? image : null,
            RedirectUris = [.. (await _applicationManager.GetRedirectUrisAsync(application, cancellationToken)).Select(uri => uri.ToString())],
            PostLogoutRedirectUris = [.. (await _applicationManager.GetPostLogoutRedirectUrisAsync(application, cancellationToken)).Select(uri => uri.ToString())],
            BackchannelLogoutUris = [.. (await _applicationManager.GetBackchannelLogoutUrisAsync(application, cancellationToken)).Select(uri => uri.ToString())],
            BackchannelLogoutSessionRequired = await _applicationManager.GetBackchannelLogoutSessionRequiredAsync(application, cancellationToken)
        };
    }    

    /// <summary>
    /// Enforces that public clients have no secret and every other client type has one, treating
    /// whitespace-only secrets as absent. For example, a confidential client with secret "  " fails
    /// the second check, while a public client with "abc" fails the first. The two conditions are
    /// exclusive, so at most one ClientSecret error is added.
    /// </summary>
    private void ValidaModelo([NotNull] Dalrazo.OpenId.Modelos.Dominio.Application application)
    {
        var errores = new ModelStateDictionary();

        if (application is null)
        {
            errores.AddModelError(string.Empty, "Application cannot be null.");
            throw new ExcepcionModeloNoValido(errores);
        }

        if (application.ClientType == ClientType.Public && !string.IsNullOrWhiteSpace(application.ClientSecret))
        {
            errores.AddModelError(nameof(application.ClientSecret), "Public applications cannot have a ClientSecret.");
        }

        if (application.ClientType != ClientType.Public && string.IsNullOrWhiteSpace(application.ClientSecret))
        {
            errores.AddModelError(nameof(application.ClientSecret), "Non-public applications must have a ClientSecret.");
        }

        if (errores.Count > 0)
        {
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// Only null is rejected; an empty string passes through to FindByIdAsync.
    /// </summary>
    private void ValidaId([NotNull] string id)
    {
        var errores = new ModelStateDictionary();

        if (id is null)
        {
            errores.AddModelError(string.Empty, "Application id cannot be null.");
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// A null lookup result throws ExcepcionModeloNoExiste with no model errors attached.
    /// </summary>
    private void ValidaExistencia([NotNull] object application)
    {
        if (application is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }   

    #endregion
}
