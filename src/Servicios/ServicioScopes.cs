/*
 * Exposes CRUD operations for OpenID scopes by translating between the domain Scope model and the
 * objects held by IOpenIdScopeManager. Writes go through Map, which builds a descriptor from the
 * model, and reads go through MapAsync, which queries the manager field by field. Each public
 * method validates its input first, calls the manager, and runs inside TryCatchAsync with
 * TratarExcepcion as the exception handler. The service keeps no state between calls beyond the
 * two injected dependencies.
 */
using Dalrazo.EF.Collections;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using OpenIddict.Abstractions;
using System.Globalization;

namespace Dalrazo.OpenId.Servicios;

public class ServicioScopes : IServicioScopes, ILoggable
{
    private readonly IServicioLogs _logs;
    private readonly IOpenIdScopeManager _scopeManager;

    public ServicioScopes(IServicioLogs logs, IOpenIdScopeManager scopeManager)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _scopeManager = scopeManager ?? throw new ArgumentNullException(nameof(scopeManager));
    }

    public IServicioLogs Logs => _logs;

    /// <summary>
    /// Loads every scope from the manager into a list, with several manager calls per scope, before
    /// returning. Any later query over the result therefore runs in memory over that list, not
    /// against the store.
    /// </summary>
    public Task<IQueryable<Modelos.Dominio.Scope>> GetScopesAsync(
       CancellationToken cancellationToken = default
        ) => this.TryCatchAsync(async () =>
        {
            var list = new List<Modelos.Dominio.Scope>();

            await foreach (var sc in _scopeManager.ListAsync(cancellationToken: cancellationToken))
            {
                var scope = await MapAsync(sc, cancellationToken);
                list.Add(scope);
            }

            return new AsyncQueryable<Modelos.Dominio.Scope>(list.AsQueryable());
        }
        , TratarExcepcion
        );

    /// <summary>
    /// The same model instance that was passed in is returned, with Id set to the value the manager
    /// assigned after creation.
    /// </summary>
    public Task<Modelos.Dominio.Scope> CreateScopeAsync(
        Modelos.Dominio.Scope scope, 
        CancellationToken cancellationToken = default
        ) => this.TryCatchAsync(async () =>
        {
            ValidaModelo(scope);
            OpenIddictScopeDescriptor descriptor = Map(scope);
            var scopeObject = await _scopeManager.CreateAsync(descriptor, cancellationToken);
            scope.Id = await _scopeManager.GetIdAsync(scopeObject, cancellationToken);

            return scope;
        }
        , TratarExcepcion
        );

    /// <summary>
    /// A null id is rejected as invalid rather than answered with false. An empty string still
    /// passes ValidaId and is sent to FindByIdAsync.
    /// </summary>
    public Task<bool> ExistScopeAsync(
        string id,
        CancellationToken cancellationToken = default
        ) => this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            return (await _scopeManager.FindByIdAsync(id, cancellationToken) is not null);
        }
        , TratarExcepcion
        );

    public Task<Modelos.Dominio.Scope> GetScopeAsync(
        string id,
        CancellationToken cancellationToken = default
        ) => this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            var scopeObject = await _scopeManager.FindByIdAsync(id, cancellationToken);
            ValidaExistencia(scopeObject);

            return await MapAsync(scopeObject, cancellationToken);
        }
        , TratarExcepcion
        );

    /// <summary>
    /// Maps the scope before deleting it, so the caller receives the data of the removed scope.
    /// </summary>
    public Task<Modelos.Dominio.Scope> RemoveScopeAsync(
        string id,
        CancellationToken cancellationToken = default
        ) => this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            var scopeObject = await _scopeManager.FindByIdAsync(id, cancellationToken);
            ValidaExistencia(scopeObject);

            var result = await MapAsync(scopeObject, cancellationToken);

            await _scopeManager.DeleteAsync(scopeObject, cancellationToken);

            return result;
        }
        , TratarExcepcion
        );

    /// <summary>
    /// Returns the input model as given, not a re-read of the stored scope. The Id is checked
    /// separately because ValidaModelo only checks Name.
    /// </summary>
    public Task<Modelos.Dominio.Scope> UpdateScopeAsync(Modelos.Dominio.Scope scope, CancellationToken cancellationToken = default) => this.TryCatchAsync(async () =>
    {
        ValidaModelo(scope);
        ValidaId(scope.Id);
        // The null-forgiving operator is backed by ValidaId's NotNull annotation, which marks
        // scope.Id as non-null once that call returns.
        var scopeObject = await _scopeManager.FindByIdAsync(scope.Id!, cancellationToken);
        ValidaExistencia(scopeObject);

        OpenIddictScopeDescriptor descriptor = Map(scope);

        await _scopeManager.UpdateAsync(scopeObject, descriptor, cancellationToken);

        return scope;
    }
    , TratarExcepcion
        );

    /// <summary>
    /// Switch arms are tried in order, so the first pattern that matches the exception's type
    /// decides how it is wrapped and logged. For an ExcepcionDeValidacion, the inner exception
    /// picks the result, and the not-found and already-exists cases are wrapped again in their own
    /// types before being registered.
    /// </summary>
    Exception TratarExcepcion(Exception exception)
    {
        return exception switch
        {
            ExcepcionDeModelo => this.CrearYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion vex => vex.InnerException switch
            {
                ExcepcionModeloNoValido => this.CrearYRegistraExcepcionDeServicio(exception),
                ExcepcionModeloNoExiste => this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
                ExcepcionModeloYaExiste => this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
                _ => this.CrearYRegistraExcepcionDeValidacion(exception)
            },
            ExcepcionDeServicio => this.CrearYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia => this.CrearYRegistraExcepcionDeDependencia(exception),
            _ => this.CrearYRegistraExcepcionDeServicio(exception)
        };
    }

    /// <summary>
    /// Copies only the collections that are non-null. Each culture name goes through new
    /// CultureInfo, which throws on an unknown culture. Because the localized collections are
    /// dictionaries keyed by culture, repeating a culture makes Add throw.
    /// </summary>
    OpenIdScopeDescriptor Map(Modelos.Dominio.Scope scope)
    {
        var descriptor = new OpenIdScopeDescriptor
        {
            Name = scope.Name,
            Description = scope.Description,
            DisplayName = scope.DisplayName
        };

        if (scope.DisplayNames is not null)
            foreach (var kv in scope.DisplayNames)
                descriptor.DisplayNames.Add(new CultureInfo(kv.Culture), kv.Value);
        if (scope.Descriptions is not null)
            foreach (var kv in scope.Descriptions)
                descriptor.Descriptions.Add(new CultureInfo(kv.Culture), kv.Value);
        if (scope.Resources is not null)
            foreach (var res in scope.Resources)
                descriptor.Resources.Add(res);

        return descriptor;
    }

    /// <summary>
    /// Name and DisplayName fall back to each other. For example, a scope with no name and display
    /// name "Read" maps to Name "Read" and DisplayName "Read". Localized entries are keyed by the
    /// culture's Name, which matches what Map expects on the way back.
    /// </summary>
    async Task<Modelos.Dominio.Scope> MapAsync(object scope, CancellationToken cancellationToken)
    {
        return new Modelos.Dominio.Scope
        {
            Id = await _scopeManager.GetIdAsync(scope, cancellationToken),
            Name = await _scopeManager.GetNameAsync(scope, cancellationToken) ?? await _scopeManager.GetDisplayNameAsync(scope, cancellationToken),
            DisplayName = await _scopeManager.GetDisplayNameAsync(scope, cancellationToken) ?? await _scopeManager.GetNameAsync(scope, cancellationToken),
            DisplayNames = (await _scopeManager.GetDisplayNamesAsync(scope, cancellationToken))
                    .Select(kv => new LocalizedString { Culture = kv.Key.Name, Value = kv.Value })
                    .ToArray(),
            Description = await _scopeManager.GetDescriptionAsync(scope, cancellationToken),
            Descriptions = (await _scopeManager.GetDescriptionsAsync(scope, cancellationToken))
                    .Select(kv => new LocalizedString { Culture = kv.Key.Name, Value = kv.Value })
                    .ToArray(),
            Resources = [.. await _scopeManager.GetResourcesAsync(scope, cancellationToken)],
        };
    }

    /// <summary>
    /// A null model throws at once with a model-level error. Otherwise the errors are collected and
    /// thrown together, and the only rule today is a non-blank Name.
    /// </summary>
    void ValidaModelo([System.Diagnostics.CodeAnalysis.NotNull] Modelos.Dominio.Scope? scope)
    {
        var modelErrors = new Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary();

        if (scope == null)
        {
            modelErrors.AddModelError(string.Empty, "Scope cannot be null.");
            throw new ExcepcionModeloNoValido(modelErrors);
        }

        if (string.IsNullOrWhiteSpace(scope.Name))
            modelErrors.AddModelError(nameof(scope.Name), "Scope name cannot be null or empty.");

        if (modelErrors.Count > 0)
            throw new ExcepcionModeloNoValido(modelErrors);
    }

    /// <summary>
    /// Only null is rejected. Empty or whitespace ids are allowed through.
    /// </summary>
    void ValidaId([System.Diagnostics.CodeAnalysis.NotNull] string? id)
    {
        var modelErrors = new Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary();

        if (id == null)
        {
            modelErrors.AddModelError(string.Empty, "Scope id cannot be null.");
            throw new ExcepcionModeloNoValido(modelErrors);
        }
    }

    /// <summary>
    /// Turns a missing manager object into ExcepcionModeloNoExiste, which TratarExcepcion handles
    /// separately from invalid-input errors.
    /// </summary>
    void ValidaExistencia([System.Diagnostics.CodeAnalysis.NotNull] object? scope)
    {
        if (scope is null)
            throw new ExcepcionModeloNoExiste();
    }
}
