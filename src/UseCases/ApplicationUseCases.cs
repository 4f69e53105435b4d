/*
 * Application CRUD use cases. Each public method runs its body through TryCatchAsync with
 * TratarExcepcion as the handler. Inputs are checked first by ValidaId and ValidaModeloAsync, then
 * the call goes to IApplicationService. The domain result is projected onto the Application DTO
 * through the mapper and the OData query options, and ValidaExistencia turns a null projection
 * into a not-found error. Create and replace build a new Domain.Application from the DTO and set
 * the client secret on the server, never from the caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using AutoMapper;
using AutoMapper.AspNet.OData;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Abstractions;
using Dalrazo.OpenId.Models;
using Domain = Dalrazo.OpenId.Models.Domain;
using Dalrazo.OpenId.Models.Dtos;
using Dalrazo.OpenId.Services;

// ReSharper disable AsyncVoidLambda

namespace Dalrazo.OpenId.UseCases;

/// <summary>
/// Application use cases.
/// </summary>
public class ApplicationUseCases : IApplicationUseCases, ILoggable
{
    private readonly IPermissionValidator _permissionValidator;
    private readonly IMapper _mapper;
    private readonly IApplicationService _applicationService;
    private readonly IServicioLogs _logs;

    /// <summary>
    /// Creates an instance of <see cref="ApplicationUseCases"/> class.
    /// </summary>
    public ApplicationUseCases(IApplicationService applicationService, IServicioLogs logs, IMapper mapper, IPermissionValidator permissionValidator)
    {
        // Every dependency is null-checked here, so the methods below can use the fields without
        // checks.
        _applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _permissionValidator = permissionValidator ?? throw new ArgumentNullException(nameof(permissionValidator));
    }

    /// <inheritdoc />
    public IServicioLogs Logs => _logs;

    /// <inheritdoc />
    public Task<IQueryable<Application>> GetApplicationsAsync(ODataQueryOptions<Application> query,
        CancellationToken cancellationToken = default)
    {
        // Unlike the single-item methods, the listing does no existence check: an empty store
        // yields an empty query, not an error.
        return this.TryCatchAsync(async () =>
        {
            var applications = await _applicationService.GetApplicationsAsync(cancellationToken);

            var result = await applications.GetQueryAsync<Application, Domain.Application>(_mapper, query);

            return result;
        }, TratarExcepcion);
    }

    /// <inheritdoc />
    public Task<Application> GetApplicationAsync(string id, ODataQueryOptions<Application> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);

            var qApplication = await _applicationService.GetApplicationAsync(id, cancellationToken);

            // The OData query is applied while mapping to the DTO, so a null result is reported as
            // not found by the next check.
            var domain = await qApplication.ApplyQueryAsync<Domain.Application, Application>(_mapper, query, cancellationToken);

            ValidaExistencia(domain);

            return domain;
        }, TratarExcepcion);
    }

    /// <inheritdoc />
    public Task<Application> PostApplicationAsync(Application application, ODataQueryOptions<Application> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // ValidaModeloAsync throws on a null model, so the DTO is non-null from here on, as
            // the NotNull annotation tells the compiler.
            await ValidaModeloAsync(application);

            // Id stays null for a new record, and ClientSecret is never copied from the DTO
            // because validation already rejects a supplied one. A null DisplayNames stays null
            // instead of becoming an empty array.
            var newApplication = new Domain.Application()
            {
                Id = null,
                ClientType = application.ClientType,
                DisplayName = application.DisplayName,
                Permissions = application.Permissions,
                PostLogoutRedirectUris = application.PostLogoutRedirectUris,
                RedirectUris = application.RedirectUris,
                BackchannelLogoutUris = application.BackchannelLogoutUris,
                BackchannelLogoutSessionRequired = application.BackchannelLogoutSessionRequired,
                ConsentType = application.ConsentType,
                ApplicationType = application.ApplicationType,
                ClientId = application.ClientId,
                Image = application.Image,
                DisplayNames = application.DisplayNames?.Select(d => new Domain.LocalizedString()
                {
                    Culture = d.Culture, Value = d.Value
                }).ToArray(),
            };

            // Every type other than Public gets a secret, so a public client is stored without
            // one.
            if (newApplication.ClientType != ClientType.Public)
            {
                newApplication.ClientSecret = GenerateClientSecret();
            }

            var result = await _applicationService.CreateApplicationAsync(newApplication, cancellationToken);

            var domain = await result.ApplyQueryAsync<Domain.Application, Application>(_mapper, query, cancellationToken);

            ValidaExistencia(domain);

            return domain;
        }, TratarExcepcion);
    }
    
    /// <inheritdoc />
    public Task<Application> PutFacturaAsync(string id, Application application, ODataQueryOptions<Application> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            await ValidaModeloAsync(application);

            // The stored record supplies the previous client type and secret that decide how the
            // secret is carried over below.
            var retrieved = await _applicationService.GetApplicationAsync(id, cancellationToken);

            var newApplication = new Domain.Application()
            {
                Id = id,
                ClientType = application.ClientType,
                DisplayName = application.DisplayName,
                Permissions = application.Permissions,
                PostLogoutRedirectUris = application.PostLogoutRedirectUris,
                RedirectUris = application.RedirectUris,
                BackchannelLogoutUris = application.BackchannelLogoutUris,
                BackchannelLogoutSessionRequired = application.BackchannelLogoutSessionRequired,
                ConsentType = application.ConsentType,
                ApplicationType = application.ApplicationType,
                ClientId = application.ClientId,
                Image = application.Image,
                DisplayNames = application.DisplayNames?.Select(d => new Domain.LocalizedString()
                {
                    Culture = d.Culture, Value = d.Value
                }).ToArray(),
            };

            // Public to non-public gets a new secret, and non-public to public drops it. Any other
            // pair, such as confidential to confidential, keeps the stored secret, so a plain
            // update never rotates it.
            if (newApplication.ClientType != ClientType.Public && retrieved.ClientType == ClientType.Public)
            {
                newApplication.ClientSecret = GenerateClientSecret();
            }
            else if (newApplication.ClientType == ClientType.Public && retrieved.ClientType != ClientType.Public)
            {
                newApplication.ClientSecret = null;
            }
            else
            {
                newApplication.ClientSecret = retrieved.ClientSecret;
            }

            // The record built above replaces the stored one as a whole, so fields left null in
            // the DTO are not kept from the stored record, apart from the secret.
            var result = await _applicationService.UpdateApplicationAsync(newApplication, cancellationToken);

            var domain = await result.ApplyQueryAsync<Domain.Application, Application>(_mapper, query, cancellationToken);

            ValidaExistencia(domain);

            return domain;
        }, TratarExcepcion);
    }

    /// <inheritdoc />
    public Task DeleteApplicationAsync(string id, CancellationToken cancellationToken = default)
    {
        // Deletion returns nothing, so there is no projection or existence check after the service
        // call.
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);

            await _applicationService.RemoveApplicationAsync(id, cancellationToken);
        }, TratarExcepcion);
    }

    /// <summary>
    /// Maps failures into three categories. Model and validation errors become validation
    /// exceptions, service and dependency errors become dependency exceptions, and anything else
    /// becomes a service exception, each created and logged by the matching helper.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        Exception result;
        switch (exception)
        {
            case ExcepcionDeModelo:
                result = this.CrearYRegistraExcepcionDeValidacion(exception);
                break;
            case ExcepcionDeValidacion eVal:
                switch (eVal.InnerException)
                {
                    // The validation wrapper's inner error is rebuilt with the wrapper as its
                    // inner exception, so the specific kind (invalid, missing, duplicate) stays at
                    // the top. For an invalid model, the original Errores are carried over.
                    case ExcepcionModeloNoValido:
                        result = this.CrearYRegistraExcepcionDeValidacion(
                            new ExcepcionModeloNoValido(
                                ((ExcepcionModeloNoValido)eVal.InnerException).Errores,
                                exception));
                        break;
                    case ExcepcionModeloNoExiste:
                        result = this.CrearYRegistraExcepcionDeValidacion(
                            new ExcepcionModeloNoExiste(exception));
                        break;
                    case ExcepcionModeloYaExiste:
                        result = this.CrearYRegistraExcepcionDeValidacion(
                            new ExcepcionModeloYaExiste(exception));
                        break;
                    default:
                        result = this.CrearYRegistraExcepcionDeValidacion(exception);
                        break;
                }
                break;
            // Service errors from the layer below are reported as dependency failures of this
            // layer, the same as dependency errors.
            case ExcepcionDeServicio:
                result = this.CrearYRegistraExcepcionDeDependencia(exception);
                break;
            case ExcepcionDeDependencia:
                result = this.CrearYRegistraExcepcionDeDependencia(exception);
                break;
            // Any unrecognized exception becomes a service exception of this layer.
            default:
                result = this.CrearYRegistraExcepcionDeServicio(exception);
                break;
        }

        return result;
    }
    
    /// <summary>
    /// 18 random bytes give exactly 24 Base64 characters with no '=' padding, because 18 is a
    /// multiple of 3. Replacing '/' and '+' with '0' leaves only letters and digits, so the result
    /// is "OIDC-" plus 24 characters, 29 in all.
    /// </summary>
    private string GenerateClientSecret()
    {
        var data = new byte[18];

        RandomNumberGenerator.Fill(data);

        return "OIDC-" + Convert.ToBase64String(data)
            .Replace("/", "0")
            .Replace("_", "0")
            .Replace("-", "0")
            .Replace("+", "0");
    }

    /// <summary>
    /// A null model throws at once. Every other check adds to errores, so the caller gets all
    /// problems in one exception.
    /// </summary>
    private async Task ValidaModeloAsync([NotNull] Application? application)
    {
        var errores = new ModelStateDictionary();

        if (application == null)
        {
            errores.AddModelError(string.Empty, "Application cannot be null.");
            throw new ExcepcionModeloNoValido(errores);
        }

        // Only a non-blank Id is rejected: an Id of "  " passes this check.
        if (application.Id != null && !string.IsNullOrWhiteSpace(application.Id))
        {
            errores.AddModelError(nameof(Application.Id), "Application Id cannot be externally determined.");
        }

        if (application.ClientSecret != null && !string.IsNullOrWhiteSpace(application.ClientSecret))
        {
            errores.AddModelError(nameof(Application.ClientSecret), "Application ClientSecret cannot be externally determined.");
        }

        // A null permission list counts as empty. Each permission is awaited in turn, and every
        // invalid one adds its own error under Permissions.
        foreach (var permission in application.Permissions ?? Array.Empty<string>())
        {
            if (!await _permissionValidator.ValidateAsync(permission))
            {
                errores.AddModelError(nameof(Application.Permissions), $"Invalid permission: {permission}.");
            }
        }

        // One exception is thrown here that carries all collected errors.
        if (errores.Count > 0)
        {
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// Only null is rejected: an empty or blank id passes and reaches the service.
    /// </summary>
    private void ValidaId([NotNull] string? id)
    {
        var errores = new ModelStateDictionary();

        if (id == null)
        {
            errores.AddModelError(string.Empty, "Application id cannot be null.");
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// A null projection, whether the record is missing or the query dropped it, becomes a
    /// not-found exception that TratarExcepcion then turns into a validation error.
    /// </summary>
    private void ValidaExistencia([NotNull] Application? application)
    {
        if (application == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
}
