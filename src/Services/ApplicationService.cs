/*
 * Manages OpenID client applications by translating between the Application model and the
 * application manager. Public methods validate their input, call IOpenIdApplicationManager, and
 * turn stored objects back into Application through MapAsync, while Map builds the descriptor used
 * for create and update. Every public body runs inside TryCatchAsync with TratarExcepcion as its
 * handler, so validation and manager errors become validation, service or dependency exceptions
 * built by the CrearYRegistra helpers. Lookups by id follow one order: ValidaId, then
 * FindByIdAsync, then ValidaExistencia, before the found object is used.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using OpenIddict.Abstractions;
using Dalrazo.EF.Collections;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.OpenId.Models;
using Dalrazo.OpenId.Models.Domain;
using Dalrazo.OpenId.Services.Excepciones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Abstractions.Descriptors;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.Utilidades;

namespace Dalrazo.OpenId.Services;

public class ApplicationService : IApplicationService, ILoggable
{
    private readonly IServicioLogs? _logs;
    private readonly IOpenIdApplicationManager _applicationManager;
    private readonly ISessionService _sessionService;
    /// <summary>
    /// The logger and the application manager are required and throw ArgumentNullException when
    /// null; sessionService is stored without a null check.
    /// </summary>
    public ApplicationService(IServicioLogs? logs, IOpenIdApplicationManager applicationManager, ISessionService sessionService)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _applicationManager = applicationManager ?? throw new ArgumentNullException(nameof(applicationManager));
        _sessionService = sessionService;
    }

    public IServicioLogs? Logs => _logs;

    /// <summary>
    /// Reads every application in full before returning, so callers filter and page over an
    /// in-memory sequence rather than the store.
    /// </summary>
    public Task<IQueryable<Application>> GetApplicationsAsync(CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            var applications = new List<Application>();

            // Each stored object is awaited and mapped one at a time, so a large store costs one
            // set of manager reads per application.
            await foreach (var application in _applicationManager.ListAsync(cancellationToken: cancellationToken))
            {
                var mappedApplication = await MapAsync(application, cancellationToken);
                applications.Add(mappedApplication);
            }

            // Wrapping the list lets callers that expect an async-capable IQueryable consume
            // in-memory results.
            return new AsyncQueryable<Application>(applications.AsQueryable());
        }, TratarExcepcion);
    }

    public Task<Application> CreateApplicationAsync(Application application, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // Validation runs first so an invalid model never reaches the manager; the null check
            // inside also lets the compiler treat application as non-null below.
            ValidaModelo(application);

            var applicationDescriptor = Map(application);
            var applicationObject = await _applicationManager.CreateAsync(applicationDescriptor, cancellationToken);
            
            // Copies the store-assigned id onto the caller's instance, which is the object
            // returned; nothing else is re-read from the store.
            application.Id = await _applicationManager.GetIdAsync(applicationObject, cancellationToken);
            
            return application;
        }, TratarExcepcion);
    }

    public Task<bool> ExistApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            // Only existence is checked, so no mapping is done and a missing id yields false
            // rather than an exception.
            return await _applicationManager.FindByIdAsync(id, cancellationToken) is not null;
        }, TratarExcepcion);
    }

    public Task<Application> GetApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            var applicationObject = await _applicationManager.FindByIdAsync(id, cancellationToken);
            
            ValidaExistencia(applicationObject);
            
            // The null-forgiving operator relies on ValidaExistencia having thrown when nothing
            // was found.
            return await MapAsync(applicationObject!, cancellationToken);
        }, TratarExcepcion);        
    }

    public Task<Application> RemoveApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            var applicationObject = await _applicationManager.FindByIdAsync(id, cancellationToken);
            
            ValidaExistencia(applicationObject);
            
            // Mapping happens before the delete so the returned snapshot is read from the object
            // while it still exists in the store.
            var result = await MapAsync(applicationObject!, cancellationToken);
            
            await _applicationManager.DeleteAsync(applicationObject!, cancellationToken);
            
            return result!;
        }, TratarExcepcion);
    }

    public Task<Application> UpdateApplicationAsync(Application application, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // Both model rules and a non-null Id are required before the lookup; an empty Id
            // passes ValidaId and just fails to be found.
            ValidaModelo(application);
            ValidaId(application.Id);
            var applicationObject = await _applicationManager.FindByIdAsync(application.Id!, cancellationToken);
            
            ValidaExistencia(applicationObject);

            var applicationDescriptor = Map(application);

            // The descriptor is built from the incoming model alone, so fields left null or empty
            // in it are not taken from the stored object.
            await _applicationManager.UpdateAsync(applicationObject!, applicationDescriptor, cancellationToken);
            // Returns the caller's instance as given, including its ClientSecret, rather than
            // re-reading the stored application.
            return application;
        }, TratarExcepcion);
    }

    /// <summary>
    /// The first matching arm wins, so a validation exception is classified by its InnerException:
    /// an invalid inner model becomes a service error, while missing or duplicate models are
    /// rewrapped in their own type and logged as validation errors. Service and dependency
    /// exceptions both become dependency errors, and any other exception, such as
    /// UriFormatException or CultureNotFoundException from Map, falls to the service arm.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
        =>  exception switch
            {
                ExcepcionDeModelo => this.CrearYRegistraExcepcionDeValidacion(exception),
                ExcepcionDeValidacion excepcionValidacion => excepcionValidacion.InnerException switch
                {
                    ExcepcionModeloNoValido => this.CrearYRegistraExcepcionDeServicio(exception),
                    ExcepcionModeloNoExiste => this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
                    ExcepcionModeloYaExiste => this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
                    _ => this.CrearYRegistraExcepcionDeValidacion(exception),
                },
                ExcepcionDeServicio => this.CrearYRegistraExcepcionDeDependencia(exception),
                ExcepcionDeDependencia => this.CrearYRegistraExcepcionDeDependencia(exception),
                _ => this.CrearYRegistraExcepcionDeServicio(exception),
            };

    /// <summary>
    /// Copies the enums through ValorEnum and treats a null BackchannelLogoutSessionRequired as
    /// false; collections that are null or empty are simply not added.
    /// </summary>
    private OpenIdApplicationDescriptor Map(Application application)
    {
        var applicationDescriptor = new OpenIdApplicationDescriptor
        {
            ApplicationType = application.ApplicationType.ValorEnum(),
            ClientId = application.ClientId,
            ClientSecret = application.ClientSecret,
            ClientType = application.ClientType.ValorEnum(),
            DisplayName = application.DisplayName,
            ConsentType = application.ConsentType.ValorEnum(),
            BackchannelLogoutSessionRequired = application.BackchannelLogoutSessionRequired ?? false
        };

        // Image has no field on the descriptor, so it travels in Settings under the "Image" key,
        // which MapAsync reads back.
        if (application.Image is not null)
        {
            applicationDescriptor.Settings.Add("Image", application.Image);
        }

        if (application.DisplayNames is not null
            && application.DisplayNames.Count > 0)
        {
            foreach (var kv in application.DisplayNames)
            {
                // A culture name the runtime does not recognise makes the CultureInfo constructor
                // throw, aborting the whole create or update.
                applicationDescriptor.DisplayNames.Add(new CultureInfo(kv.Culture), kv.Value);
            }
        }

        if (application.Permissions is not null
            && application.Permissions.Count > 0)
        {
            foreach (var permission in application.Permissions)
            {
                applicationDescriptor.Permissions.Add(permission);
            }
        }

        if (application.RedirectUris is not null
            && application.RedirectUris.Count > 0)
        {
            foreach (var uri in application.RedirectUris)
            {
                applicationDescriptor.RedirectUris.Add(new Uri(uri));
            }
        }

        if (application.PostLogoutRedirectUris is not null
            && application.PostLogoutRedirectUris.Count > 0)
        {
            foreach (var uri in application.PostLogoutRedirectUris)
            {
                applicationDescriptor.PostLogoutRedirectUris.Add(new Uri(uri));
            }
        }

        if (application.BackchannelLogoutUris is not null
            && application.BackchannelLogoutUris.Count > 0)
        {
            foreach (var uri in application.BackchannelLogoutUris)
            {
                applicationDescriptor.BackchannelLogoutUris.Add(new Uri(uri));
            }
        }

        return applicationDescriptor;
    }

    /// <summary>
    /// Reads each property through its own manager call, and falls back to Web, Public and Implicit
    /// when the stored type values are null.
    /// </summary>
    private async Task<Application> MapAsync(object application, CancellationToken cancellationToken)
    {
        // ClientSecret is always left null, so secrets are never returned by reads; URIs come back
        // as strings and display names as culture name and value pairs.
        var result = new Application
        {
            Id = await _applicationManager.GetIdAsync(application, cancellationToken),
            ApplicationType = (ApplicationType?)(await _applicationManager.GetApplicationTypeAsync(application, cancellationToken))?.MapeaEnum<ApplicationType>() ?? ApplicationType.Web,
            ClientId = await _applicationManager.GetClientIdAsync(application, cancellationToken),
            ClientSecret = null,
            ClientType = (ClientType?)(await _applicationManager.GetClientTypeAsync(application, cancellationToken))?.MapeaEnum<ClientType>() ?? ClientType.Public,
            DisplayName = await _applicationManager.GetDisplayNameAsync(application, cancellationToken),
            DisplayNames = (await _applicationManager.GetDisplayNamesAsync(application, cancellationToken)).Select(kv => new LocalizedString
            {
                Culture = kv.Key.Name,
                Value = kv.Value
            }).ToArray(),
            ConsentType = (ConsentType?)(await _applicationManager.GetConsentTypeAsync(application, cancellationToken))?.MapeaEnum<ConsentType>() ?? ConsentType.Implicit,
            Permissions = (await _applicationManager.GetPermissionsAsync(application, cancellationToken)).ToArray(),
            Image = (await _applicationManager.GetSettingsAsync(application, cancellationToken))
                .TryGetValue("Image", out var image) ? image : null,
            RedirectUris = (await _applicationManager.GetRedirectUrisAsync(application, cancellationToken))
                .Select(uri => uri.ToString()).ToArray(),
            PostLogoutRedirectUris = (await _applicationManager.GetPostLogoutRedirectUrisAsync(application, cancellationToken))
                .Select(uri => uri.ToString()).ToArray(),
            BackchannelLogoutUris = (await _applicationManager.GetBackchannelLogoutUrisAsync(application, cancellationToken))
                .Select(uri => uri.ToString()).ToArray(),
            BackchannelLogoutSessionRequired = await _applicationManager.GetBackchannelLogoutSessionRequiredAsync(application, cancellationToken) 
        };
        
        return result;
    }

    /// <summary>
    /// Null is reported at once; otherwise the two ClientSecret rules are mutually exclusive, so at
    /// most one error is added. For example, Public with secret "abc" fails, and a non-public type
    /// with secret "  " fails because whitespace counts as no secret.
    /// </summary>
    private void ValidaModelo([NotNull] Application? application)
    {
        var modelState = new ModelStateDictionary();
        
        if (application is null)
        {
            modelState.AddModelError(string.Empty, $"Application cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }

        if (application.ClientType == ClientType.Public
            && !string.IsNullOrWhiteSpace(application.ClientSecret))
        {
            modelState.AddModelError("ClientSecret", $"Public applications cannot have a ClientSecret.");
        }
        
        if (application.ClientType != ClientType.Public
            && string.IsNullOrWhiteSpace(application.ClientSecret))
        {
            modelState.AddModelError("ClientSecret", $"Non-public applications must have a ClientSecret.");
        }

        // Errors are gathered into one ModelStateDictionary so the exception carries every failed
        // rule under its field name.
        if (modelState.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Rejects only null; the NotNull attribute tells the compiler the id is non-null after this
    /// returns.
    /// </summary>
    private void ValidaId([NotNull] string? id)
    {
        var modelState = new ModelStateDictionary();
        
        if (id is null)
        {
            modelState.AddModelError(string.Empty, $"Application id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Throws the not-found exception, which TratarExcepcion later rewraps as a validation error
    /// when it arrives inside a validation exception.
    /// </summary>
    private void ValidaExistencia([NotNull] object? application)
    {
        if (application is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
    
}
