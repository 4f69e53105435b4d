/*
 * Creates, reads, updates, deletes and lists OpenID scopes through IOpenIdScopeManager. It
 * converts between the domain Scope model and the manager's opaque scope objects and descriptors.
 * Each public method runs its body through TryCatchAsync with TratarExcepcion, which turns any
 * exception into a logged validation, service or dependency exception. Inside a body,
 * ValidaModelo, ValidaId and ValidaExistencia throw before or between manager calls. Map builds a
 * descriptor for writes, and MapAsync reads a stored object back into a Scope.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using OpenIddict.Abstractions;
using Dalrazo.EF.Collections;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Abstractions.Descriptors;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Models.Domain;
using Dalrazo.OpenId.Models.Interfaces.Infraestructura;

namespace Dalrazo.OpenId.Services;

public class ScopeService(IServicioLogs logs, IOpenIdScopeManager scopeManager) : IScopeService, ILoggable
{
    /// <summary>
    /// Null dependencies fail at construction instead of on first use.
    /// </summary>
    private readonly IServicioLogs _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    private readonly IOpenIdScopeManager _scopeManager = scopeManager ??
                                                         throw new ArgumentNullException(nameof(scopeManager));

    /// <summary>
    /// Exposes the log service as ILoggable requires.
    /// </summary>
    public IServicioLogs Logs => _logs;

    public Task<IQueryable<Scope>> GetScopesAsync(CancellationToken cancellationToken = default) =>
        this.TryCatchAsync<IQueryable<Scope>>(async () =>
        {
            // Every scope is loaded and mapped up front, with several manager calls per scope. Any
            // filtering the caller applies to the returned queryable runs over this in-memory
            // list, not in the store.
            var list = new List<Scope>();
            await foreach(var scopeObject in _scopeManager.ListAsync(cancellationToken: cancellationToken))
            {
                var scope = await MapAsync(scopeObject, cancellationToken);
                list.Add(scope);
            }

            return new AsyncQueryable<Scope>(list.AsQueryable());
        }, TratarExcepcion);

    public Task<Scope> CreateScopeAsync(Scope scope, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync<Scope>(async () =>
        {
            // Validation must come before Map, which dereferences scope and its Name.
            ValidaModelo(scope);

            var descriptor = Map(scope);

            var scopeObject = await _scopeManager.CreateAsync(descriptor, cancellationToken);

            // The store's identifier is written back into the caller's own instance, and that same
            // instance is returned.
            scope.Id = await _scopeManager.GetIdAsync(scopeObject, cancellationToken);

            return scope;
        }, TratarExcepcion);

    public Task<bool> ExistScopeAsync(string id, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync<bool>(async () =>
        {
            ValidaId(id);

            // A missing scope gives false rather than an exception. Only a null id throws.
            return await _scopeManager.FindByIdAsync(id, cancellationToken) != null;
        }, TratarExcepcion);

    public Task<Scope> GetScopeAsync(string id, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync<Scope>(async () =>
        {
            ValidaId(id);
            var scope = await _scopeManager.FindByIdAsync(id, cancellationToken);
            ValidaExistencia(scope);
            return await MapAsync(scope, cancellationToken);
        }, TratarExcepcion);

    public Task<Scope> RemoveScopeAsync(string id, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync<Scope>(async () =>
        {
            ValidaId(id);
            var scopeObject = await _scopeManager.FindByIdAsync(id, cancellationToken);
            ValidaExistencia(scopeObject);
            // The snapshot is taken before DeleteAsync, so the returned model shows the scope as
            // it was before removal.
            var result = await MapAsync(scopeObject, cancellationToken);
            await _scopeManager.DeleteAsync(scopeObject, cancellationToken);

            return result;
        }, TratarExcepcion);

    public Task<Scope> UpdateScopeAsync(Scope scope, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync<Scope>(async () =>
        {
            // ValidaModelo runs first, so scope is known to be non-null before scope.Id is read on
            // the next line.
            ValidaModelo(scope);
            ValidaId(scope.Id);

            var scopeObject = await _scopeManager.FindByIdAsync(scope.Id, cancellationToken);
            ValidaExistencia(scopeObject);

            var descriptor = Map(scope);

            // The input model is returned as passed in. It is not read back from the store after
            // the update.
            await _scopeManager.UpdateAsync(scopeObject, descriptor, cancellationToken);

            return scope;
        }, TratarExcepcion);

    #region Auxiliares

    /// <summary>
    /// Switch arms are tried in order, and the first matching type wins. An ExcepcionDeValidacion
    /// is classified by its inner exception. For example, an ExcepcionDeServicio becomes a logged
    /// dependency exception, and any unlisted exception type becomes a service exception.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        return exception switch
        {
            ExcepcionDeModelo => this.CrearYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion e => e.InnerException switch
            {
                ExcepcionModeloNoValido => this.CrearYRegistraExcepcionDeServicio(exception),
                ExcepcionModeloNoExiste => this.CrearYRegistraExcepcionDeValidacion(
                    new ExcepcionModeloNoExiste(exception)),
                ExcepcionModeloYaExiste => this.CrearYRegistraExcepcionDeValidacion(
                    new ExcepcionModeloYaExiste(exception)),
                _ => this.CrearYRegistraExcepcionDeValidacion(exception)
            },
            ExcepcionDeServicio => this.CrearYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia => this.CrearYRegistraExcepcionDeDependencia(exception),
            _ => this.CrearYRegistraExcepcionDeServicio(exception)
        };
    }

    private OpenIdScopeDescriptor Map(Scope scope)
    {
        var descriptor = new OpenIdScopeDescriptor
        {
            Name = scope.Name,
            Description = scope.Description,
            DisplayName = scope.DisplayName
        };

        // Null collections are skipped, so only the single Name, Description and DisplayName
        // values are sent.
        if(scope.DisplayNames != null)
        {
            foreach(var displayName in scope.DisplayNames)
            {
                // The CultureInfo constructor throws for a culture name it does not recognise.
                // Such an exception reaches TratarExcepcion and ends up in its default arm.
                descriptor.DisplayNames.Add(new CultureInfo(displayName.Culture), displayName.Value);
            }
        }

        if(scope.Descriptions != null)
        {
            foreach(var description in scope.Descriptions)
            {
                descriptor.Descriptions.Add(new CultureInfo(description.Culture), description.Value);
            }
        }

        if(scope.Resources != null)
        {
            foreach(var resource in scope.Resources)
            {
                descriptor.Resources.Add(resource);
            }
        }

        return descriptor;
    }

    /// <summary>
    /// Each property is read with its own sequential manager call. Culture keys are turned back
    /// into their names, such as "es-ES", which is the same form Map parses.
    /// </summary>
    private async Task<Scope> MapAsync(object scope, CancellationToken cancellationToken)
    {
        var scopeModel = new Scope
        {
            Id = await _scopeManager.GetIdAsync(scope, cancellationToken),
            Name = await _scopeManager.GetNameAsync(scope, cancellationToken),
            DisplayName = await _scopeManager.GetDisplayNameAsync(scope, cancellationToken),
            DisplayNames = (await _scopeManager.GetDisplayNamesAsync(scope, cancellationToken)).Select(kv =>
                new LocalizedString
                {
                    Culture = kv.Key.Name,
                    Value = kv.Value
                }).ToArray(),
            Description = await _scopeManager.GetDescriptionAsync(scope, cancellationToken),
            Descriptions = (await _scopeManager.GetDescriptionsAsync(scope, cancellationToken)).Select(kv =>
                new LocalizedString
                {
                    Culture = kv.Key.Name,
                    Value = kv.Value
                }).ToArray(),
            Resources = (await _scopeManager.GetResourcesAsync(scope, cancellationToken)).ToArray()
        };

        return scopeModel;
    }

    /// <summary>
    /// A null scope throws at once. Otherwise field errors are collected in modelState and thrown
    /// together. [NotNull] lets the compiler treat scope as non-null after this returns.
    /// </summary>
    private void ValidaModelo([NotNull] Scope? scope)
    {
        var modelState = new ModelStateDictionary();

        if(scope == null)
        {
            modelState.AddModelError(string.Empty, "Scope cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }

        if(string.IsNullOrWhiteSpace(scope.Name))
        {
            modelState.AddModelError(nameof(scope.Name), "Scope name cannot be null or empty.");
        }

        if(modelState.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Only null is rejected here. Empty or whitespace ids are passed on to the manager.
    /// </summary>
    private void ValidaId([NotNull] string? id)
    {
        var modelState = new ModelStateDictionary();
        if(id == null)
        {
            modelState.AddModelError(string.Empty, "Scope id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// The exception carries no message. TratarExcepcion decides how it is reported.
    /// </summary>
    private void ValidaExistencia([NotNull] object? scope)
    {
        if(scope == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }

    #endregion
}
