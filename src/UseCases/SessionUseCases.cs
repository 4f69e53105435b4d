/*
 * Serves session queries and deletions on top of ISessionService in two flavours. One set works on
 * any session by id. The "My" set first reads the subject claim of the current HTTP user and
 * passes it with every service call, so only that subject's sessions are reached. Results are
 * shaped with OData query options through AutoMapper, and every body runs inside TryCatchAsync
 * with TratarExcepcion translating failures. A missing subject raises ExcepcionDeAutorizacion,
 * which the translator reports as a validation exception.
 */
using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Models.Dtos;
using Dalrazo.OpenId.Services;
using System.Security.Claims;
using static OpenIddict.Abstractions.OpenIddictConstants;

using DtoSession = Dalrazo.OpenId.Models.Dtos.Session;
using DominioSession = Dalrazo.OpenId.Models.Domain.Session;


namespace Dalrazo.OpenId.UseCases;

/// <summary>
/// caso de uso para acciones del servidor
/// </summary>
public class SessionUseCases : ISessionUseCases, ILoggable
{
    private readonly IMapper _mapper;
    private readonly ISessionService _sessionService;
    private readonly IServicioLogs _logs;
    /// <summary>
    /// The current request context, read only by the "My" methods to find the subject claim.
    /// </summary>
    private readonly HttpContext? _context;


    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="sessionService">servicio de <see cref="ISessionService" /></param>
    /// <param name="logs">servicio de logs</param>
    /// <param name="mapper">servicio de automapper</param>
    /// <param name="context">contexto de la aplicacion</param>
    public SessionUseCases(ISessionService sessionService, IServicioLogs logs, IMapper mapper,
        HttpContext? context)
    {
        _sessionService = sessionService ??
                          throw new ArgumentNullException(nameof(sessionService));
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        // Unlike the other dependencies, a null context is accepted here.
        _context = context;
    }

    /// <inheritdoc />
    public IServicioLogs Logs => _logs;


    /// <inheritdoc />
    public Task<IQueryable<DtoSession>> GetSessionsAsync(ODataQueryOptions<DtoSession> query,
        CancellationToken cancellationToken = default) => this.TryCatchAsync(async () =>
            await (await _sessionService.GetSessionsAsync(cancellationToken))
                .GetQueryAsync(_mapper, query), TratarExcepcion);
    
    /// <inheritdoc />
    public Task<DtoSession> GetSessionAsync(string id, ODataQueryOptions<DtoSession> query,
        CancellationToken cancellationToken = default) => this.TryCatchAsync(
        async () =>
        {
            ValidaId(id);

            DtoSession? session =
                await (await _sessionService.GetSessionAsync(id, cancellationToken))
                .ApplyQueryAsync(_mapper, query, cancellationToken);

            ValidaExistencia(session);

            return session;
        }, TratarExcepcion);

    /// <inheritdoc />
    public Task DeleteSessionAsync(string id, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync(async () =>
        {
            ValidaId(id);

            await _sessionService.RemoveSessionAsync(id, cancellationToken);
        }, TratarExcepcion);
    
    /// <inheritdoc />
    public Task<IQueryable<DtoSession>> GetMySessionsAsync(ODataQueryOptions<DtoSession> query,
        CancellationToken cancellationToken = default) =>
        this.TryCatchAsync(
            async () =>
            {
                // The subject comes from the OpenIddict Subject claim of the authenticated user,
                // never from the request body or route.
                string? subject = _context.User.FindFirstValue(Claims.Subject);
                ValidaSujeto(subject);

                // The service receives the validated subject, and its result is projected to DTOs
                // with the caller's OData options.
                return await (await _sessionService.GetSubjectSessionsAsync(subject, cancellationToken))
                    .GetQueryAsync(_mapper, query);
            }, TratarExcepcion);


    /// <inheritdoc />
    public Task<DtoSession> GetMySessionAsync(string id, ODataQueryOptions<DtoSession> query,
        CancellationToken cancellationToken = default) =>
        this.TryCatchAsync(
            async () =>
            {
                ValidaId(id);

                string? subject = _context.User.FindFirstValue(Claims.Subject);
                ValidaSujeto(subject);

                // Lookup is by subject and id together, so a session id belonging to another
                // subject does not reach this user.
                DominioSession session =
                    await _sessionService.GetSubjectSessionAsync(subject, id, cancellationToken);

                // The single domain session is wrapped in a one-element array so the same OData
                // projection can run synchronously. If the query's filter excludes it, for example
                // a $filter the session does not satisfy, the sequence is empty. FirstOrDefault
                // then yields null and ValidaExistencia reports not found.
                DtoSession? sessionDto = new DominioSession[] { session }
                    .AsQueryable().GetQuery(_mapper, query)
                    .FirstOrDefault();

                ValidaExistencia(sessionDto);

                return sessionDto;
            }, TratarExcepcion);

    /// <inheritdoc />
    public Task DeleteMySessionAsync(string id, CancellationToken cancellationToken = default) =>
        this.TryCatchAsync(async () =>
        {
            // The id is checked before the subject, so a null id is reported as invalid even for
            // an unidentified user.
            ValidaId(id);

            string? subject = _context.User.FindFirstValue(Claims.Subject);
            ValidaSujeto(subject);

            // Removal is scoped to the subject, unlike DeleteSessionAsync, which passes only the
            // id.
            await _sessionService.RemoveSubjectSessionAsync(subject, id, cancellationToken);
        }, TratarExcepcion);  
    
    #region Tools

    /// <summary>
    /// Recibe una excepción y trata de modificarla segun el tipo de excepción que sea
    /// </summary>
    /// <param name="exception">excepción a tratar</param>
    /// <returns>excepción tratada y registrada</returns>
    private Exception TratarExcepcion(Exception exception)
    {

        // ExcepcionDeAutorizacion shares the first arm with model exceptions, so an unidentified
        // subject surfaces as a validation failure. The remaining arms keep their order: the
        // guarded validation cases before the plain one, and unmatched types last.
        return exception switch
        {
            ExcepcionDeAutorizacion or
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
    /// Valida el id de una session
    /// </summary>
    /// <param name="id">id de la session</param>
    /// <exception cref="ExcepcionModeloNoValido">Si el id es null</exception>
    private void ValidaId([NotNull] string? id)
    {
        ModelStateDictionary modelState = new();

        // Only null fails; an empty or whitespace id is accepted.
        if (id is null)
        {
            modelState.AddModelError(string.Empty, "Session id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState, null);
        }
    }

    /// <summary>
    /// Valida la existencia de un session
    /// </summary>
    /// <param name="session">session para validar su existencia</param>
    /// <exception cref="ExcepcionModeloNoExiste">Si session es null</exception>
    private void ValidaExistencia([NotNull] DtoSession? session)
    {
        if (session is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }

    /// <summary>
    /// Valida la existencia de un subject
    /// </summary>
    /// <param name="subject">sujeto a validar</param>
    /// <exception cref="ExcepcionDeAutorizacion">Si subject is null</exception>
    private void ValidaSujeto([NotNull] string? subject)
    {
        // Null, empty and whitespace subjects are all rejected, which is stricter than ValidaId.
        if (string.IsNullOrWhiteSpace(subject))
        {
            throw new ExcepcionDeAutorizacion("Sujeto no identificado");
        }
    }
    #endregion
}
