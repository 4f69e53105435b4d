/*
 * Wraps the broker's authorization-scope set with list, existence, read, create, update and delete
 * operations. Each of the six data operations runs its body through this.TryCatch or
 * this.TryCatchAsync, with TratarExcepcion as the second argument; TratarExcepcion sorts an
 * exception into a validation, service or dependency exception built by the CreaYRegistra
 * extension methods. Reads are AsNoTracking queries on the AuthorizationScopes set, and writes go
 * through the broker's insert, update and delete methods. Get, Update and Remove check their input
 * with ValidaId or ValidaModelo, then look the row up and call ValidaExistencia before returning
 * or writing. The only state is the two injected dependencies.
 */
using AutoMapper;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Modelos.Dominio;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.OpenId.Servicios.Dominio;

/// <summary>
/// Implementación del servicio para el CRUD de alcances de autorización de OpenID.
/// </summary>
/// <typeparam name="TUser">Tipo del usuario.</typeparam>
public class ServicioAuthorizationScopes<TUser>
    : IServicioAuthorizationScopes<TUser>, ILoggable
    where TUser
    : User<TUser>
{
    /// <summary>
    /// Handed out by the Logs property; the constructor throws ArgumentNullException if it is null.
    /// </summary>
    private readonly IServicioLogs _logs;

    /// <summary>
    /// Supplies both the AuthorizationScopes query set and the insert, update and delete calls; it
    /// is stored exactly as passed in.
    /// </summary>
    private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;

    #region Constructor ...................................................

    /// <summary>
    /// Constructor.
    /// </summary>
    public ServicioAuthorizationScopes(
        IServicioLogs logs,
        IBrokerBaseDeDatos<TUser> baseDeDatos)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _baseDeDatos = baseDeDatos;
    }

    /// <summary>
    /// Servicio de logs.
    /// </summary>
    public IServicioLogs Logs
    {
        get
        {
            return _logs;
        }
    }
    #endregion

    #region GetAuthorizationScopes
    /// <summary>
    /// Obtiene los alcances de autorización.
    /// </summary>
    /// <returns>Colección de AuthorizationScopes.</returns>
    public IQueryable<AuthorizationScope<TUser>> GetAuthorizationScopes()
    {
        // The delegate only builds the query, and nothing runs against the database here. The
        // query executes when the caller enumerates it, after this method has returned, so that
        // work happens outside the TryCatch call.
        return this.TryCatch(
            delegate
            {
                return _baseDeDatos.AuthorizationScopes
                    .AsNoTracking();
            },
            TratarExcepcion);
    }
    #endregion

    #region ExistAuthorizationScopeAsync
    /// <summary>
    /// Verifica si existe un AuthorizationScope en específico.
    /// </summary>
    /// <param name="id">Id del AuthorizationScope.</param>
    /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
    /// <returns></returns>
    public Task<bool> ExistAuthorizationScopeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(
            async delegate
            {
                // Only a null id is rejected, and an empty string passes through to the query. A
                // missing row is not an error in this method, because AnyAsync simply yields
                // false.
                ValidaId(id);

                return await _baseDeDatos.AuthorizationScopes
                    .AsNoTracking()
                    .AnyAsync(s =>
                        s.Id == id,
                        cancellationToken);
            },
            TratarExcepcion);
    }
    #endregion

    #region GetAuthorizationScopeAsync
    /// <summary>
    /// Obtiene un AuthorizationScope en específico.
    /// </summary>
    /// <param name="id">Id del AuthorizationScope.</param>
    /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
    /// <returns></returns>
    public Task<AuthorizationScope<TUser>> GetAuthorizationScopeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(
            async delegate
            {
                ValidaId(id);

                // FirstOrDefaultAsync gives null when no scope has this id. ValidaExistencia turns
                // that null into ExcepcionModeloNoExiste, so a normal return always carries a
                // non-null scope.
                var authorizationScope = await _baseDeDatos.AuthorizationScopes
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s =>
                        s.Id == id,
                        cancellationToken);

                ValidaExistencia(authorizationScope);

                return authorizationScope;
            },
            TratarExcepcion);
    }
    #endregion

    #region CreateAuthorizationScopeAsync
    /// <summary>
    /// Crea un alcance de autorización.
    /// </summary>
    /// <param name="authorizationScope">AuthorizationScope a crear.</param>
    /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
    /// <returns>AuthorizationScope creado.</returns>
    public Task<AuthorizationScope<TUser>> CreateAuthorizationScopeAsync(
        AuthorizationScope<TUser> authorizationScope,
        CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(
            async delegate
            {
                // The scope goes to the broker as received, with no lookup before the insert. What
                // happens with an id that is already in use depends on what the broker throws and
                // on how TratarExcepcion classifies it.
                ValidaModelo(authorizationScope);

                return await _baseDeDatos
                    .InsertAuthorizationScopeAsync(
                        authorizationScope,
                        cancellationToken)
                    .ConfigureAwait(
                        continueOnCapturedContext: false);
            },
            TratarExcepcion);
    }
    #endregion

    #region UpdateAuthorizationScopeAsync
    /// <summary>
    /// Actualiza un alcance de autorización.
    /// </summary>
    /// <param name="authorizationScope">AuthorizationScope a actualizar.</param>
    /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
    /// <returns>AuthorizationScope actualizado.</returns>
    public Task<AuthorizationScope<TUser>> UpdateAuthorizationScopeAsync(
        AuthorizationScope<TUser> authorizationScope,
        CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(
            async delegate
            {
                ValidaModelo(authorizationScope);

                // This lookup only proves that a row with the incoming Id exists. The untracked
                // copy is neither changed nor passed on; the broker updates the caller's object.
                var consulta = await _baseDeDatos.AuthorizationScopes
                    .AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == authorizationScope.Id,
                        cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);

                ValidaExistencia(consulta);

                var respuesta = await _baseDeDatos
                    .UpdateAuthorizationScopeAsync(
                        authorizationScope,
                        cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // The broker's result is checked as well, so a null return after a successful
                // lookup also ends as ExcepcionModeloNoExiste.
                ValidaExistencia(respuesta);

                return respuesta;
            },
            TratarExcepcion);
    }
    #endregion

    #region RemoveAuthorizationScopeAsync
    /// <summary>
    /// Borra un alcance de autorización con un Id en específico.
    /// </summary>
    /// <param name="id">Id de AuthorizationScope a borrar.</param>
    /// <param name="cancellationToken">Token para cancelar operación. Opcional.</param>
    /// <returns>AuthorizationScope borrado.</returns>
    public Task<AuthorizationScope<TUser>> RemoveAuthorizationScopeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(
            async delegate
            {
                ValidaId(id);

                // Reading first means a missing id raises ExcepcionModeloNoExiste before any
                // delete is attempted. The broker is given this freshly read, untracked instance,
                // not an object built from the id.
                var authorizationScope = await _baseDeDatos.AuthorizationScopes
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s =>
                        s.Id == id,
                        cancellationToken);

                ValidaExistencia(authorizationScope);

                authorizationScope = await _baseDeDatos.DeleteAuthorizationScopeAsync(
                    authorizationScope,
                    cancellationToken);

                ValidaExistencia(authorizationScope);

                return authorizationScope;
            },
            TratarExcepcion);
    }
    #endregion

    #region Métodos auxiliares ............................................
    /// <summary>
    /// Servicio que transforma una excepción técnica en una excepción de dominio.
    /// </summary>
    /// <param name="exception">Excepción a convertir</param>
    /// <returns>Excepción de dominio resultante.</returns>
    private Exception TratarExcepcion(Exception exception)
    {
        // A switch expression takes the first arm that matches, so the three guarded
        // ExcepcionDeValidacion arms must stay above the bare ExcepcionDeValidacion arm, which
        // would otherwise absorb them. For example, an ExcepcionDeValidacion whose InnerException
        // is ExcepcionModeloNoExiste hits the third arm and is rewrapped in a new
        // ExcepcionModeloNoExiste before being turned into a validation exception. An unrelated
        // exception such as InvalidOperationException falls to the last arm and becomes a service
        // exception.
        return exception switch
        {
            ExcepcionDeModelo =>
                this.CreaYRegistraExcepcionDeValidacion(exception),

            ExcepcionDeValidacion excepcion
                when excepcion.InnerException is ExcepcionModeloNoValido =>
                this.CreaYRegistraExcepcionDeServicio(exception),

            ExcepcionDeValidacion excepcion
                when excepcion.InnerException is ExcepcionModeloNoExiste =>
                this.CreaYRegistraExcepcionDeValidacion(
                    new ExcepcionModeloNoExiste(exception)),

            ExcepcionDeValidacion excepcion
                when excepcion.InnerException is ExcepcionModeloYaExiste =>
                this.CreaYRegistraExcepcionDeValidacion(
                    new ExcepcionModeloYaExiste(exception)),

            ExcepcionDeValidacion =>
                this.CreaYRegistraExcepcionDeValidacion(exception),

            ExcepcionDeServicio =>
                this.CreaYRegistraExcepcionDeDependencia(exception),

            ExcepcionDeDependencia =>
                this.CreaYRegistraExcepcionDeDependencia(exception),

            _ =>
                this.CreaYRegistraExcepcionDeServicio(exception)
        };
    }

    private void ValidaModelo([System.Diagnostics.CodeAnalysis.NotNull]
        AuthorizationScope<TUser> authorizationScope)
    {
        // A new dictionary is created on every call, so the thrown ExcepcionModeloNoValido carries
        // only this call's error, stored under the empty key.
        var modelstate = new ModelStateDictionary();

        if (authorizationScope == null)
        {
            modelstate.AddModelError(
                string.Empty,
                "AuthorizationScope cannot be null.");
            throw new ExcepcionModeloNoValido(modelstate);
        }

        if (modelstate.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelstate);
        }
    }

    private void ValidaId([System.Diagnostics.CodeAnalysis.NotNull]
        string id)
    {
        var modelstate = new ModelStateDictionary();

        if (id == null)
        {
            modelstate.AddModelError(
                string.Empty,
                "AuthorizationScope id cannot be null.");
            throw new ExcepcionModeloNoValido(modelstate);
        }
    }

    /// <summary>
    /// Any null reference, whether a FirstOrDefaultAsync miss or a null broker result, becomes
    /// ExcepcionModeloNoExiste with no inner exception. The NotNull attribute lets the compiler
    /// treat the argument as non-null after a normal return.
    /// </summary>
    private void ValidaExistencia(
        [System.Diagnostics.CodeAnalysis.NotNull] object authorizationScope)
    {
        if (authorizationScope == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
    #endregion
}
