/*
 * Exposes create, read, update and delete operations for scopes on top of IScopeService, shaping
 * every result with OData query options through AutoMapper. Each public method runs its body
 * inside TryCatchAsync with TratarExcepcion as the handler. The body checks its inputs with
 * ValidaId or ValidaModelo, calls the service, and for single results checks with ValidaExistencia
 * that something was produced. Create and update copy the incoming DTO into a new domain scope by
 * hand, while results travel back from domain to DTO through the mapper. No state is shared
 * between calls beyond the three injected services.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Models.Dtos;
using Dalrazo.OpenId.Services;

using DtoScope = Dalrazo.OpenId.Models.Dtos.Scope;
using DomainScope = Dalrazo.OpenId.Models.Domain.Scope;
using DomainLocalizedString = Dalrazo.OpenId.Models.Domain.LocalizedString;


namespace Dalrazo.OpenId.UseCases;

/// <summary>
/// caso de uso para acciones del servidor
/// </summary>
public class ScopeUseCases : IScopeUseCases, ILoggable
{

    /// <summary>
    /// Projects domain scopes to DTOs when the OData query options are applied.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly IScopeService _scopeService;
    private readonly IServicioLogs _logs;


    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="scopeService">servicio de <see cref="IScopeService" /></param>
    /// <param name="logs">servicio de logs</param>
    /// <param name="mapper">servicio de automapper</param>
    public ScopeUseCases(IScopeService scopeService, IServicioLogs logs, IMapper mapper)
    {
        // Each dependency is required; a null fails construction at once rather than on the first
        // request.
        _scopeService = scopeService ??
                        throw new ArgumentNullException(nameof(scopeService));
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
    }

    /// <inheritdoc />
    public IServicioLogs Logs => _logs;


    /// <inheritdoc />
    public Task<IQueryable<DtoScope>> GetScopesAsync(ODataQueryOptions<DtoScope> query,
        CancellationToken cancellationToken = default) => this.TryCatchAsync(async () =>
    {
        // The service result is awaited first and then projected to DTOs with the caller's OData
        // options; the query is returned as built, not materialised here.
        return await (await _scopeService.GetScopesAsync(cancellationToken))
            .GetQueryAsync(_mapper, query);
    }, TratarExcepcion);


    /// <inheritdoc />
    public Task<DtoScope> GetScopeAsync(string id, ODataQueryOptions<DtoScope> query,
        CancellationToken cancellationToken = default) => this.TryCatchAsync(
        async () =>
        {
            // Only a null id is rejected; an empty or blank id passes on to the service.
            ValidaId(id);
            // A null outcome here means no scope matched the id under the applied query options.
            DtoScope? scope =
                await (await _scopeService.GetScopeAsync(id, cancellationToken))
                .ApplyQueryAsync(_mapper, query, cancellationToken);

            // Turns a null result into ExcepcionModeloNoExiste, which TratarExcepcion then maps.
            ValidaExistencia(scope);

            return scope;
        }, TratarExcepcion);

    /// <inheritdoc />
    public Task<DtoScope> PostScopeAsync(DtoScope scope, ODataQueryOptions<DtoScope> query, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync(
        async () =>
        {
            // Runs before any service call, so an invalid body never reaches the service.
            ValidaModelo(scope);

            // Id stays null because ValidaModelo has already rejected any id sent by the client.
            // DisplayNames and Descriptions stay null when the DTO has none, rather than becoming
            // empty arrays, and each localized string is copied culture and value into its domain
            // type.
            DomainScope scopeDomain = new()
            {
                Id = null,
                Name = scope.Name,
                DisplayName = scope.DisplayName,
                Resources = scope.Resources,
                Description = scope.Description,
                DisplayNames = scope.DisplayNames?
                        .Select(d => new DomainLocalizedString
                        {
                            Culture = d.Culture,
                            Value = d.Value
                        }).ToArray(),
                Descriptions = scope.Descriptions?
                        .Select(d => new DomainLocalizedString
                        {
                            Culture = d.Culture,
                            Value = d.Value
                        }).ToArray()
            };


            // The created scope is projected back through the same OData options, so a $select in
            // the request shapes the response.
            DtoScope? scopeResult =
                await (await _scopeService.CreateScopeAsync(scopeDomain, cancellationToken))
                    .ApplyQueryAsync(_mapper, query, cancellationToken);

                ValidaExistencia(scopeResult);

                return scopeResult;
            }, TratarExcepcion);


        /// <inheritdoc />
        public Task<DtoScope> PutFacturaAsync(string id, DtoScope scope, ODataQueryOptions<DtoScope> query,CancellationToken cancellationToken = default) => this.TryCatchAsync(
        async () =>
        {
            // The route id and the body are checked separately. The body may not carry its own id,
            // so the only id used for the update is this parameter.
            ValidaId(id);
            ValidaModelo(scope);

            // The returned scope is not used. Any exception this call throws goes to
            // TratarExcepcion before the update is built.
            await _scopeService.GetScopeAsync(id, cancellationToken);

            // Same copy as on create, except that Id comes from the route parameter.
            DomainScope scopeDomain = new()
            {
                Id = id,
                Name = scope.Name,
                DisplayName = scope.DisplayName,
                Resources = scope.Resources,
                Description = scope.Description,
                DisplayNames = scope.DisplayNames?
                        .Select(d => new DomainLocalizedString
                        {
                            Culture = d.Culture,
                            Value = d.Value
                        }).ToArray(),
                Descriptions = scope.Descriptions?
                        .Select(d => new DomainLocalizedString
                        {
                            Culture = d.Culture,
                            Value = d.Value
                        }).ToArray()
            };

            DtoScope? scopeResult =
                await (await _scopeService.UpdateScopeAsync(scopeDomain, cancellationToken))
                    .ApplyQueryAsync(_mapper, query, cancellationToken);

            ValidaExistencia(scopeResult);


            return scopeResult;
        }, TratarExcepcion);


    /// <inheritdoc />
    public Task DeleteScopeAsync(string id, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync(async () =>
        {
            // The id goes straight to the service; no existence lookup is done here first.
            ValidaId(id);

            await _scopeService.RemoveScopeAsync(id, cancellationToken);
        }, TratarExcepcion);

    #region Tools

    /// <summary>
    /// Recibe una excepción y trata de modificarla segun el tipo de excepción que sea
    /// </summary>
    /// <param name="exception">excepción a tratar</param>
    /// <returns>excepción tratada y registrada</returns>
    private Exception TratarExcepcion(Exception exception)
    {

        // Arms are tried top to bottom and the first match wins, so the guarded
        // ExcepcionDeValidacion arms must stay above the plain one. A validation exception whose
        // inner exception is ExcepcionModeloNoValido is rebuilt with the inner errors. Service and
        // dependency exceptions both become dependency exceptions. Anything unmatched becomes a
        // service exception.
        return exception switch
        {
            ExcepcionDeModelo =>
                this.CrearYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion validacion
                when validacion.InnerException is ExcepcionModeloNoValido modelo =>
                this.CrearYRegistraExcepcionDeValidacion(
                    new ExcepcionModeloNoValido(modelo.Errores, exception)),
            ExcepcionDeValidacion validacion
                when validacion.InnerException is ExcepcionModeloNoExiste =>
                this.CrearYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloNoExiste(exception)),
            ExcepcionDeValidacion validacion when validacion.InnerException is ExcepcionModeloYaExiste =>
                this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(
                    exception)),
            ExcepcionDeValidacion => this.CrearYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeServicio => this.CrearYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia => this.CrearYRegistraExcepcionDeDependencia(exception),
            _ => this.CrearYRegistraExcepcionDeServicio(exception)
        };
    }

    /// <summary>
    /// Valida el modelo
    /// </summary>
    /// <param name="scope">scope a validar</param>
    /// <exception cref="ExcepcionModeloNoValido">Si el scope no es válido</exception>
    private void ValidaModelo([NotNull] DtoScope? scope)
    {
        // Errors accumulate in this dictionary. An Id of "abc" together with a blank Name gives
        // two entries in a single exception.
        ModelStateDictionary modelState = new();

        if (scope is null)
        {
            modelState.AddModelError(string.Empty, "Scope cannot be null.");
            // Throws at once on null so the checks below never dereference a missing scope.
            throw new ExcepcionModeloNoValido(modelState, null);
        }

        if (scope.Id is not null && !string.IsNullOrWhiteSpace(scope.Id))
        {
            modelState.AddModelError(nameof(scope.Id), "Scope Id cannot be externally determined.");
        }

        if (string.IsNullOrWhiteSpace(scope.Name))
        {
            modelState.AddModelError(nameof(scope.Name), "Scope name cannot be null or empty.");
        }

        // An empty dictionary means the model passed.
        if (modelState.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelState, null);
        }
    }

    /// <summary>
    /// Valida el id de un scope
    /// </summary>
    /// <param name="id">id del scope</param>
    /// <exception cref="ExcepcionModeloNoValido">Si el id es null</exception>
    private void ValidaId([NotNull] string? id)
    {
        ModelStateDictionary modelState = new();

        if (id is null)
        {
            modelState.AddModelError(string.Empty, "Scope id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState, null);
        }
    }

    /// <summary>
    /// Valida la existencia de un scope
    /// </summary>
    /// <param name="scope">scope para validar su existencia</param>
    /// <exception cref="ExcepcionModeloNoExiste">Si scope es null</exception>
    private void ValidaExistencia([NotNull] DtoScope? scope)
    {
        if (scope is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }

    #endregion

}
