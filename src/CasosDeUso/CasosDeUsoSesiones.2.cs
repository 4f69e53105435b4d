/*
 * Implements the session use cases in two groups. The administrative methods list, read and delete
 * any session by id. The "Mi" methods act for the caller, identified by the "sub" claim of the
 * current HttpContext user. Each public method runs its body through TryCatchAsync with
 * TratarExcepcion as the exception translator, and results are mapped to Dtos.Sesion with the
 * OData query options applied. The Mi methods check the subject before calling the service, so a
 * caller without a usable "sub" claim never reaches it.
 */
using System.Security.Claims;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Modelos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Servicios;
using Dtos = Dalrazo.OpenId.Modelos.Dtos;
using Dominio = Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.CasosDeUso;

public class CasosDeUsoSesiones
    : ICasosDeUsoSesiones,
    ILoggable
{
    #region Propiedades

    private readonly AutoMapper.IMapper _mapper;
    private readonly IServicioSessions _servicioSessions;
    private readonly IServicioLogs _logs;
    /// <summary>
    /// The request whose User supplies the subject for the Mi methods; unlike the other
    /// dependencies, it is stored without a null check, and only the Mi methods read it.
    /// </summary>
    private readonly HttpContext _contextoHttp;

    #endregion

    #region Constructor

    public CasosDeUsoSesiones(
        IServicioSessions servicioSessions,
        IServicioLogs logs,
        AutoMapper.IMapper mapper,
        HttpContext contextoHttp)
    {
        _servicioSessions =
            servicioSessions ?? throw new ArgumentNullException(nameof(servicioSessions));
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _contextoHttp = contextoHttp;
    }
    #endregion

    #region Métodos

    public IServicioLogs Logs => _logs;

    public Task<IQueryable<Dtos.Sesion>> GetSesionesAsync(
        Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Dtos.Sesion> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(
            async () =>
            {
                var session = await _servicioSessions.GetSessionsAsync(cancellationToken);

                // Maps every session from the service to Dtos.Sesion and applies the OData options
                // to that mapped projection.
                return await session.GetQueryAsync(_mapper, query);
            },
            TratarExcepcion);
    }

    public Task<Dtos.Sesion> GetSesionAsync(
        string id, Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Dtos.Sesion> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(
            async () =>
            {
                ValidaId(id);

                var session = await _servicioSessions.GetSessionAsync(id, cancellationToken);

                // The query options may leave no result; that null becomes ExcepcionModeloNoExiste
                // through ValidaExistencia.
                var resultado = await ExtensionesQueryable.ApplyQueryAsync<Dominio.Session, Dtos.Sesion>(session, _mapper, query, cancellationToken);

                ValidaExistencia(resultado);

                return resultado;
            },
            TratarExcepcion);
    }

    public Task DeleteSesionAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);

            // Only a null id is checked first; the service decides what an unknown id does.
            await _servicioSessions.RemoveSessionAsync(id, cancellationToken);
        },
        TratarExcepcion);
    }

    public Task<IQueryable<Dtos.Sesion>> GetMiSesionsAsync(
        Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Dtos.Sesion> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // The subject is read from the claims on every call instead of being taken as a
            // parameter, and it is then passed to the subject-scoped service call.
            var subject = _contextoHttp.User.FindFirstValue("sub");
            
            ValidaSujeto(subject);

            var session = await _servicioSessions.GetSubjectSessionsAsync(subject,  cancellationToken);

            return await session.GetQueryAsync(_mapper, query);
        },
        TratarExcepcion);
    }

    public Task<Dtos.Sesion> GetMiSesionAsync(
        string id, Microsoft.AspNetCore.OData.Query.ODataQueryOptions<Dtos.Sesion> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // The id is checked before the subject, so a null id is reported as an invalid model
            // even for a caller without a "sub" claim.
            ValidaId(id);
            
            var subject = _contextoHttp.User.FindFirstValue("sub");
            
            ValidaSujeto(subject);

            var session = await _servicioSessions.GetSubjectSessionAsync(subject, id, cancellationToken);
            // The single session is wrapped in a one-element queryable so the same OData options
            // can be applied; FirstOrDefault then yields null when the options filter it out,
            // which is reported as not found.
            var resultado = new[] { session }.AsQueryable().GetQuery(_mapper, query).FirstOrDefault();
            
            ValidaExistencia(resultado);
            return resultado;
        },
        TratarExcepcion);
    }

    public Task DeleteMiSesionAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);

            var subject = _contextoHttp.User.FindFirstValue("sub");

            ValidaSujeto(subject);

            // Both the subject and the id are passed here, whereas DeleteSesionAsync passes only
            // the id.
            await _servicioSessions.RemoveSubjectSessionAsync(subject, id, cancellationToken);   
        },
        TratarExcepcion);
    }

    /// <summary>
    /// The authorization arm comes first, turning a missing subject from ValidaSujeto into a
    /// validation exception. The remaining arms check the specific ExcepcionDeValidacion inner
    /// types before the general case, and anything unmatched becomes a service exception.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        return exception switch
        {
            // Excepciones relativas a acceso no autorizado.
            ExcepcionDeAutorizacion exception_ =>
                this.CrearYRegistraExcepcionDeValidacion(exception),
            // Excepciones relativas a parámetros no válidos o reglas de negocio no respetadas.
            ExcepcionDeModelo =>
                this.CrearYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion exception_ when exception_.InnerException is ExcepcionModeloNoValido exception_modelo =>
                this.CrearYRegistraExcepcionDeValidacion(
                    new ExcepcionModeloNoValido(exception_modelo.Errores, exception)),
            ExcepcionDeValidacion exception_ when exception_.InnerException is ExcepcionModeloNoExiste =>
                this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
            ExcepcionDeValidacion exception_ when exception_.InnerException is ExcepcionModeloYaExiste =>
                this.CrearYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
            ExcepcionDeValidacion exception_ =>
                this.CrearYRegistraExcepcionDeValidacion(exception),
            // Excepciones relativas a errores en las dependencias.
            ExcepcionDeServicio exception_ =>
                this.CrearYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia exception_ =>
                this.CrearYRegistraExcepcionDeDependencia(exception),
            // Excepciones no controladas.
            _ =>
                this.CrearYRegistraExcepcionDeServicio(exception),
        };
    }

    /// <summary>
    /// Rejects only null; an empty or whitespace id is passed on to the service.
    /// </summary>
    private void ValidaId(
        [System.Diagnostics.CodeAnalysis.NotNull] string? id)
    {
        var errores = new ModelStateDictionary();

        if (id == null)
        {
            errores.AddModelError(string.Empty, "Session id cannot be null.");

            throw new ExcepcionModeloNoValido(errores);
        }
    }

    private void ValidaExistencia(
        [System.Diagnostics.CodeAnalysis.NotNull] Dtos.Sesion? session)
    {
        if (session == null)
            throw new Mvc.Excepciones.Modelos.ExcepcionModeloNoExiste();
    }

    /// <summary>
    /// Null, empty and whitespace-only subjects all throw ExcepcionDeAutorizacion, which
    /// TratarExcepcion maps to a validation exception.
    /// </summary>
    private void ValidaSujeto(
        [System.Diagnostics.CodeAnalysis.NotNull] string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
            throw new Dalrazo.Mvc.Excepciones.ExcepcionDeAutorizacion("Sujeto no identificado");

    }
    #endregion
}
