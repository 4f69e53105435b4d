/*
 * Exposes create, read, update, delete and list operations for scopes, exchanging the DTO Alcance
 * with callers while IServicioScopes works on domain Scope objects. Each public method runs its
 * body through this.TryCatchAsync with TratarExcepcion as the handler, so thrown exceptions are
 * turned into validation, dependency or service exceptions. Reads and writes pass the resulting
 * domain scope through ApplyQueryAsync with the AutoMapper instance and the OData options to
 * produce the returned DTO. Then ValidaExistencia rejects a null result.
 */
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Mvc.Servicios;
using Dalrazo.OpenId.Modelos.Dominio;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static OpenIddict.Abstractions.OpenIddictConstants;
using Dt = Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dtos;
using Dalrazo.OpenId.Servicios;

namespace Dalrazo.OpenId.CasosDeUso
{
    public class CasosDeUsoAlcances
        : ICasosDeUsoAlcances, ILoggable
    {
        private readonly IMapper _mapper;
        private readonly IServicioScopes _servicioScopes;
        private readonly IServicioLogs _logs;

        public CasosDeUsoAlcances(IServicioScopes servicioScopes,
            IServicioLogs logs,
            IMapper mapper)
        {
            _servicioScopes = servicioScopes ?? throw new ArgumentNullException(nameof(servicioScopes));
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        public IServicioLogs Logs => _logs;

        /// <summary>
        /// Fetches every scope from the service, then GetQueryAsync maps them to Alcance and
        /// applies the OData options, returning a queryable rather than a materialized list.
        /// </summary>
        public Task<IQueryable<Alcance>> GetAlcancesAsync(ODataQueryOptions<Alcance> query,
            CancellationToken cancellationToken = default) => this.TryCatchAsync<IQueryable<Alcance>>(async () =>
            {
                var scopes = await _servicioScopes.GetScopesAsync(cancellationToken);

                return await scopes.GetQueryAsync(_mapper, query);
            }, TratarExcepcion);

        public Task<Alcance> GetAlcanceAsync(string id,
            ODataQueryOptions<Alcance> query,
            CancellationToken cancellationToken = default) => this.TryCatchAsync<Alcance>(async () =>
            {
                this.ValidaId(id);

                var scope = await _servicioScopes.GetScopeAsync(id, cancellationToken);

                // The mapper projects the single domain scope to Alcance under the OData options.
                // A null projection is caught by ValidaExistencia on the next step.
                var dto = await scope.ApplyQueryAsync<Dt.Dominio.Scope, Dt.Dtos.Alcance>(_mapper, query, cancellationToken);

                this.ValidaExistencia(dto);

                return dto;
            }, TratarExcepcion);

        public Task<Alcance> PostAlcanceAsync(
            Alcance alcance,
            ODataQueryOptions<Alcance> query,
            CancellationToken cancellationToken = default) => this.TryCatchAsync<Alcance>(async () =>
            {
                ValidaModelo(alcance);

                // Id is left as default because ValidaModelo has already rejected any
                // caller-supplied Id. Null Nombres or Descripciones stay null because of the ?.
                // operators, rather than becoming empty arrays.
                var scope = new Dt.Dominio.Scope
                {
                    Id = default,
                    Name = alcance.Codigo,
                    DisplayName = alcance.Nombre,
                    Resources = alcance.Recursos,
                    Description = alcance.Descripcion,
                    DisplayNames = alcance.Nombres?.Select(d => new LocalizedString { Culture = d.Cultura, Value = d.Valor }).ToArray(),
                    Descriptions = alcance.Descripciones?.Select(d => new LocalizedString { Culture = d.Cultura, Value = d.Valor }).ToArray(),
                };

                // The local scope is replaced by what CreateScopeAsync returns, so the DTO
                // reflects the service's stored object and not the request.
                scope = await _servicioScopes.CreateScopeAsync(scope, cancellationToken);

                var dto = await scope.ApplyQueryAsync<Dt.Dominio.Scope, Dt.Dtos.Alcance>(_mapper, query, cancellationToken);

                this.ValidaExistencia(dto);

                return dto;
            }, TratarExcepcion);

        public Task<Alcance> PutAlcanceAsync(
            string id,
            Alcance alcance,
            ODataQueryOptions<Alcance> query,
            CancellationToken cancellationToken = default) => this.TryCatchAsync<Alcance>(async () =>
            {
                this.ValidaId(id);
                ValidaModelo(alcance);

                // The fetched scope is discarded. The call exists so that whatever GetScopeAsync
                // does for an unknown id happens before UpdateScopeAsync runs.
                _ = await _servicioScopes.GetScopeAsync(id, cancellationToken);

                // The id comes from the route argument, not the body. ValidaModelo requires the
                // body Id to be null or blank, so a PUT whose body repeats a non-blank id is
                // rejected.
                var scope = new Dt.Dominio.Scope
                {
                    Id = id,
                    Name = alcance.Codigo,
                    DisplayName = alcance.Nombre,
                    Resources = alcance.Recursos,
                    Description = alcance.Descripcion,
                    DisplayNames = alcance.Nombres?.Select(d => new LocalizedString { Culture = d.Cultura, Value = d.Valor }).ToArray(),
                    Descriptions = alcance.Descripciones?.Select(d => new LocalizedString { Culture = d.Cultura, Value = d.Valor }).ToArray(),
                };

                scope = await _servicioScopes.UpdateScopeAsync(scope, cancellationToken);

                var dto = await scope.ApplyQueryAsync<Dt.Dominio.Scope, Dt.Dtos.Alcance>(_mapper, query, cancellationToken);

                this.ValidaExistencia(dto);

                return dto;
            }, TratarExcepcion);

        public Task DeleteAlcanceAsync(string id, 
            CancellationToken cancellationToken = default) => this.TryCatchAsync(async () =>
            {
                this.ValidaId(id);
                await _servicioScopes.RemoveScopeAsync(id, cancellationToken);
                return;
            }, TratarExcepcion);

        private Exception TratarExcepcion(Exception exception)
        {
            // Arm order matters: the three guarded ExcepcionDeValidacion arms must precede the
            // plain one, or they would never match. An inner ExcepcionModeloNoValido is rebuilt
            // with its Errores and the outer exception as cause. ExcepcionDeServicio is reported
            // as a dependency exception, and anything unmatched becomes a service exception.
            return (exception) switch
            {
                ExcepcionDeModelo => this.CrearYRegistraExcepcionDeValidacion(exception),

                ExcepcionDeValidacion exValidacion and var _ when (exValidacion.InnerException is ExcepcionModeloNoValido exModelo) =>
                    this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloNoValido(exModelo.Errores, exception)),

                ExcepcionDeValidacion exValidacion and var _ when (exValidacion.InnerException is ExcepcionModeloNoExiste) =>
                    this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),

                ExcepcionDeValidacion exValidacion and var _ when (exValidacion.InnerException is ExcepcionModeloYaExiste) =>
                    this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),

                ExcepcionDeValidacion => this.CrearYRegistraExcepcionDeValidacion(exception),

                ExcepcionDeServicio => this.CrearYRegistraExcepcionDeDependencia(exception),
                ExcepcionDeDependencia => this.CrearYRegistraExcepcionDeDependencia(exception),
                _ => this.CrearYRegistraExcepcionDeServicio(exception),

            };
        }

        private void ValidaModelo([NotNull] Dt.Dtos.Alcance scope)
        {
            var errores = new ModelStateDictionary();

            // A null model throws at once with one model-level error, since the field checks below
            // would dereference it.
            if (scope == default)
            {
                errores.AddModelError(string.Empty, $"Scope cannot be null.");

                throw new ExcepcionModeloNoValido(errores);
            }

            // A whitespace-only Id such as "  " passes this check, while "abc" adds an error.
            // Errors are collected so that a bad Id and a blank Codigo are reported together.
            if (scope.Id is not default(string) && !string.IsNullOrWhiteSpace(scope.Id))
            {
                errores.AddModelError(nameof(scope.Id), $"Scope Id cannot be externally determined.");
            }

            if (string.IsNullOrWhiteSpace(scope.Codigo))
            {
                errores.AddModelError(nameof(scope.Codigo), $"Scope name cannot be null or empty.");
            }

            // Only here are the collected field errors thrown, as one ExcepcionModeloNoValido.
            if (errores.Count > 0)
            {
                throw new ExcepcionModeloNoValido(errores);
            }
        }

        private void ValidaId([NotNull] string id)
        {
            var errores = new ModelStateDictionary();

            // Only null is rejected. An empty or blank id passes this check and reaches the scope
            // service unchanged.
            if (id == default)
            {
                errores.AddModelError(string.Empty, $"Scope id cannot be null.");

                throw new ExcepcionModeloNoValido(errores);
            }
        }

        private void ValidaExistencia([NotNull] Alcance scope)
        {
            // Used after mapping: a null DTO means the query yielded nothing, which is reported as
            // ExcepcionModeloNoExiste.
            if (scope == default)
            {
                throw new ExcepcionModeloNoExiste();
            }
        }
    }
}
