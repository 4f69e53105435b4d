/*
 * Implements the application (client) use cases: listing, reading, creating, replacing and
 * deleting applications through IServicioApplications. Results are mapped to Dtos.Aplicacion with
 * the OData query options applied. Each public method runs its body through TryCatchAsync and
 * passes TratarExcepcion to sort failures into validation, dependency or service exceptions via
 * the CrearYRegistra helpers, which receive this object and its Logs property. Write paths
 * validate the incoming DTO first, build a fresh domain Application from it and set the client
 * secret on the server. Single-entity reads and writes end with ValidaExistencia, so a result the
 * query leaves empty becomes a not-found error.
 */
using System.Security.Cryptography;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Query;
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

public class CasosDeUsoAplicaciones
    : ICasosDeUsoAplicaciones,
        ILoggable
{
    #region Propiedades

    /// <summary>
    /// Consulted only by ValidaModeloAsync, once per requested permission, to confirm that the
    /// permission exists.
    /// </summary>
    private readonly IValidadorPermisos _validatorPermisos;
    private readonly AutoMapper.IMapper _mapper;
    private readonly IServicioApplications _servicioApplications;
    private readonly IServicioLogs _logs;

    #endregion

    #region Constructor

    public CasosDeUsoAplicaciones(
        IServicioApplications servicioApplications,
        IServicioLogs logs,
        AutoMapper.IMapper mapper,
        IValidadorPermisos validatorPermisos)
    {
        // Every dependency is mandatory: a null argument fails construction with
        // ArgumentNullException naming that parameter, so the methods below never check these
        // fields for null.
        _servicioApplications =
            servicioApplications ?? throw new ArgumentNullException(nameof(servicioApplications));
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _validatorPermisos = validatorPermisos ?? throw new ArgumentNullException(nameof(validatorPermisos));
    }
    #endregion

    #region Métodos

    public IServicioLogs Logs => _logs;

    public Task<IQueryable<Dtos.Aplicacion>> GetAplicacionesAsync(
        ODataQueryOptions<Dtos.Aplicacion> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            var applications = await _servicioApplications.GetApplicationsAsync(cancellationToken);

            // GetQueryAsync maps the whole application set to Dtos.Aplicacion with the mapper and
            // applies the OData options to that mapped projection.
            return await applications.GetQueryAsync(_mapper, query);
        },
        TratarExcepcion);
    }

    public Task<Dtos.Aplicacion> GetAplicacionAsync(
        string id, ODataQueryOptions<Dtos.Aplicacion> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // Only a null id is rejected here; an empty or unknown id still reaches the service,
            // and the service decides that outcome.
            ValidaId(id);

            var application = await _servicioApplications.GetApplicationAsync(id, cancellationToken);
            // ApplyQueryAsync maps the single domain entity to the DTO and applies the query
            // options to it; the result can be null, which ValidaExistencia turns into
            // ExcepcionModeloNoExiste.
            var resultado = await ExtensionesQueryable.ApplyQueryAsync<Dominio.Application, Dtos.Aplicacion>(application, _mapper, query, cancellationToken);

            ValidaExistencia(resultado);

            return resultado;
        },
        TratarExcepcion);
    }

    public Task<Dtos.Aplicacion> PostAplicacionAsync(
        Dtos.Aplicacion aplicacion,
        ODataQueryOptions<Dtos.Aplicacion> query,
        CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // Validation runs before anything is built, so a rejected model never reaches the
            // service, and all collected errors arrive together in one ExcepcionModeloNoValido.
            await ValidaModeloAsync(aplicacion);

            // Id and ClientSecret are not taken from the DTO, since ValidaModeloAsync rejects both
            // when supplied; a null Nombres list leaves DisplayNames null rather than an empty
            // array.
            var application = new Dominio.Application()
            {
                ClientType = aplicacion.TipoCliente,
                DisplayName = aplicacion.Nombre,
                Permissions = aplicacion.Permisos,
                PostLogoutRedirectUris = aplicacion.UrisRedirecionLogout,
                RedirectUris = aplicacion.UrisRedireccionAutorizacion,
                BackchannelLogoutUris = aplicacion.UrisLogoutSecundario,
                BackchannelLogoutSessionRequired = aplicacion.RequiereSesionEnLogoutSecundario,
                ConsentType = aplicacion.TipoConsentimiento,
                ApplicationType = aplicacion.TipoAplicacion,
                ClientId = aplicacion.IdCliente,
                Image = aplicacion.Imagen,
                DisplayNames = aplicacion.Nombres?
                    .Select(d => new Dominio.LocalizedString
                    {
                        Culture = d.Cultura,
                        Value = d.Valor
                    }).ToArray()
            };

            // Only non-public clients get a secret; a public client is created with ClientSecret
            // left unset.
            if(application.ClientType != ClientType.Public)
                application.ClientSecret = GenerateClientSecret();

            // Crea la aplicación en la base de datos.
            application = await _servicioApplications.CreateApplicationAsync(application, cancellationToken);
            
            // The entity returned by the service, not the local object, is what gets mapped and
            // shaped by the query.
            var resultado = await ExtensionesQueryable.ApplyQueryAsync<Dominio.Application, Dtos.Aplicacion>(application, _mapper, query, cancellationToken);

            ValidaExistencia(resultado);

            return resultado;
        },
        TratarExcepcion);
    }

    public Task<Dtos.Aplicacion> PutAplicacionAsync(
        string id, Dtos.Aplicacion aplicacion,
        ODataQueryOptions<Dtos.Aplicacion> query, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);

            // The id and the body are both validated before the stored application is read, so
            // invalid input causes no read.
            await ValidaModeloAsync(aplicacion);

            // The stored record is used only to decide the client secret; every other field of
            // destino comes from the DTO, so the update replaces the record instead of merging
            // into it.
            var origen = await _servicioApplications.GetApplicationAsync(id, cancellationToken);
            var destino = new Dominio.Application()
            {
                Id = id,
                ClientType = aplicacion.TipoCliente,
                DisplayName = aplicacion.Nombre,
                Permissions = aplicacion.Permisos,
                PostLogoutRedirectUris = aplicacion.UrisRedirecionLogout,
                RedirectUris = aplicacion.UrisRedireccionAutorizacion,
                BackchannelLogoutUris = aplicacion.UrisLogoutSecundario,
                BackchannelLogoutSessionRequired = aplicacion.RequiereSesionEnLogoutSecundario,
                ConsentType = aplicacion.TipoConsentimiento,
                ApplicationType = aplicacion.TipoAplicacion,
                ClientId = aplicacion.IdCliente,
                Image = aplicacion.Imagen,
                DisplayNames = aplicacion.Nombres?
                    .Select(d => new Dominio.LocalizedString
                    {
                        Culture = d.Cultura,
                        Value = d.Valor
                    }).ToArray(),
            };

            // Secret transitions: public to non-public generates a new secret, non-public to
            // public clears it, and any other pair keeps the stored value, e.g. confidential to
            // confidential reuses the existing secret unchanged.
            if (destino.ClientType != ClientType.Public && origen.ClientType == ClientType.Public)
                destino.ClientSecret = GenerateClientSecret();
            else if (destino.ClientType == ClientType.Public && origen.ClientType != ClientType.Public)
                destino.ClientSecret = null;
            else
                destino.ClientSecret = origen.ClientSecret;

            // Actualiza la aplicación en la base de datos.
            destino = await _servicioApplications.UpdateApplicationAsync(destino, cancellationToken);
            
            var resultado = await ExtensionesQueryable.ApplyQueryAsync<Dominio.Application, Dtos.Aplicacion>(destino, _mapper, query, cancellationToken);

            ValidaExistencia(resultado);

            return resultado;
        },
        TratarExcepcion);
    }

    public Task DeleteAplicacionAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);

            // Only a null id is checked before this call; what happens for an id with no match is
            // up to the service.
            await _servicioApplications.RemoveApplicationAsync(id, cancellationToken);
        },
        TratarExcepcion);
    }

    /// <summary>
    /// Arms are tried top to bottom, so the ExcepcionDeValidacion arms with a specific inner
    /// exception must stay above the general ExcepcionDeValidacion arm or they would never match.
    /// For an inner ExcepcionModeloNoValido, a new one is built with the same Errores and the
    /// caught exception as its cause; anything unmatched becomes a service exception.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        return exception switch
        {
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
    /// Produces a 29-character secret: the "OIDC-" prefix plus the Base64 form of 18 random bytes
    /// from the cryptographic RNG. Because 18 is a multiple of 3, the Base64 text is exactly 24
    /// characters with no '=' padding, and the standard alphabet's '+' and '/' are replaced by '0'.
    /// </summary>
    private string GenerateClientSecret()
    {
        var buffer = new byte[18];
        RandomNumberGenerator.Fill(buffer);
        return "OIDC-" + Convert.ToBase64String(buffer)
            .Replace("/", "0")
            .Replace("_", "0")
            .Replace("-", "0")
            .Replace("+", "0");
    }

    /// <summary>
    /// A null body fails at once with a single general error; otherwise every check runs and errors
    /// accumulate, so a body with an Id, a secret and two unknown permissions reports four errors
    /// in one exception. Permission checks are awaited one at a time in list order, and a null
    /// Permisos list counts as empty.
    /// </summary>
    private async Task ValidaModeloAsync(
        [System.Diagnostics.CodeAnalysis.NotNull] Dtos.Aplicacion? application)
    {
        var errores = new ModelStateDictionary();
        
        if (application == null)
        {
            errores.AddModelError(string.Empty, "Application cannot be null.");
            
            throw new ExcepcionModeloNoValido(errores);
        }

        // An Id or secret that is only whitespace is treated as absent and accepted.
        if (application.Id != null && !string.IsNullOrWhiteSpace(application.Id))
            errores.AddModelError(nameof(application.Id), "Application Id cannot be externally determined.");
        if (application.SecretoCliente != null && !string.IsNullOrWhiteSpace(application.SecretoCliente))
            errores.AddModelError(nameof(application.SecretoCliente), "Application ClientSecret cannot be externally determined.");

        foreach (var permission in application.Permisos ?? Array.Empty<string>())
            if (!await _validatorPermisos.ExistsPermisoAsync(permission))
                errores.AddModelError(nameof(application.Permisos), $"Invalid permission: {permission}.");

        if (errores.Count > 0)
            throw new ExcepcionModeloNoValido(errores);
    }

    /// <summary>
    /// Rejects only null; an empty or whitespace id passes.
    /// </summary>
    private void ValidaId(
        [System.Diagnostics.CodeAnalysis.NotNull] string? id)
    {
        var errores = new ModelStateDictionary();

        if (id == null)
        {
            errores.AddModelError(string.Empty, "Application id cannot be null.");

            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// Called after every single-entity query so that a null mapped result is reported as not found
    /// instead of being returned.
    /// </summary>
    private void ValidaExistencia(
        [System.Diagnostics.CodeAnalysis.NotNull] Dtos.Aplicacion? application)
    {
        if (application == null)
            throw new Mvc.Excepciones.Modelos.ExcepcionModeloNoExiste();
    }

    #endregion
}
