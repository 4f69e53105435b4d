using AutoMapper;
using AutoMapper.AspNet.OData;
using AutoMapper.Execution;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.Routing.Matching;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using OpenIddict.Abstractions;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dtos;
using Dalrazo.OpenId.Servicios.Dominio;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ApplicationType = Dalrazo.OpenId.Modelos.Dominio.ApplicationType;
using ClientType = Dalrazo.OpenId.Modelos.Dominio.ClientType;

namespace Dalrazo.OpenId.CasosDeUso
{
    /// <summary>
    /// Application use cases over IServicioApplications. Every public method runs inside
    /// TryCatchAsync with TratarExcepcion, so callers see only the errors that method maps to.
    /// </summary>
    public class CasosDeUsoAplicaciones<TUsuario, TUser> : ICasosDeUsoAplicaciones<TUsuario>, ILoggable
            where TUsuario : Usuario<TUsuario>
            where TUser : User<TUser>
    {
        private readonly IMapper _mapper;
        private readonly IServicioApplications<TUser> _servicioApplications;
        private readonly IServicioLogs _logs;

        public CasosDeUsoAplicaciones(
                IServicioApplications<TUser> servicioApplications,
                IServicioLogs logs,
                IMapper mapper)
        {
            // Dependencies are required; a null argument fails at construction rather than on
            // first use.
            _servicioApplications = servicioApplications ?? throw new ArgumentNullException(nameof(servicioApplications));
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        public IServicioLogs Logs => _logs;

        public Task<IQueryable<Aplicacion<TUsuario>>> GetAplicacionesAsync(ODataQueryOptions<Aplicacion<TUsuario>>? query = null,
                CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                var applications = _servicioApplications.GetApplications();
                return await applications.ApplyQueryAsync(_mapper, query, default);
            }, TratarExcepcion);
        }

        public Task<Aplicacion<TUsuario>> GetAplicacionAsync(string id,
                ODataQueryOptions<Aplicacion<TUsuario>>? query = null,
                CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaId(id);

                // The Id filter is applied before the OData options, so $select or $expand work on
                // at most the one matching row.
                var applications = await _servicioApplications.GetApplications()
                .Where(u => u.Id == id)
                .ApplyQueryAsync(_mapper, query, cancellationToken)
                .ConfigureAwait(false);

                var application = await applications.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

                // An unknown id leaves FirstOrDefaultAsync with null, which is reported as a
                // not-found validation error.
                ValidaExistencia(application);

                return application;
            }, TratarExcepcion);
        }

        public Task<Aplicacion<TUsuario>> PostAplicacionAsync(Aplicacion<TUsuario> aplicacion,
                ODataQueryOptions<Aplicacion<TUsuario>>? query = null,
                CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaModelo(aplicacion);

                // An enum value outside the listed cases throws ArgumentOutOfRangeException. That
                // is none of the custom exception types, so TratarExcepcion reports it as a
                // service failure, not a validation failure.
                var application = new Application<TUser>
                {
                    ClientType = aplicacion.TipoCliente switch
                    {
                        TipoCliente.Confidencial => ClientType.Confidential,
                        TipoCliente.Publico => ClientType.Public,
                        _ => throw new ArgumentOutOfRangeException(nameof(aplicacion)),
                    },
                    DisplayName = aplicacion.Nombre,
                    PostLogoutRedirectUris = aplicacion.UrisRedireccionLogout,
                    RedirectUris = aplicacion.UrisRedireccionAutorizacion,
                    BackchannelLogoutUris = aplicacion.UrisLogoutSecundario,
                    BackchannelLogoutSessionRequired = aplicacion.RequiereSesionEnLogoutSecundario,
                    ApplicationType = aplicacion.TipoAplicacion switch
                    {
                        TipoAplicacion.FrontPrincipal => ApplicationType.MainFront,
                        TipoAplicacion.Autonoma => ApplicationType.Autonomous,
                        TipoAplicacion.NoAutonoma => ApplicationType.NonAutonomous,
                        TipoAplicacion.AutonomaPropia => ApplicationType.OwnedAutonomous,
                        TipoAplicacion.NoAutonomaPropia => ApplicationType.OwnedNonAutonomous,
                        _ => throw new ArgumentOutOfRangeException(nameof(aplicacion)),
                    },
                    ClientId = aplicacion.IdCliente,
                    Image = aplicacion.Imagen,
                };

                string? clientSecret = null;

                // Only confidential clients get a secret; a public client is created with a null
                // secret.
                if (application.ClientType != ClientType.Public)
                {
                    // Usa una semilla aleatoria pero siempre creando un secreto de la misma longitud
                    clientSecret = GenerateClientSecret();
                }

                application = await _servicioApplications.CreateApplicationAsync(application, clientSecret, cancellationToken);
                var result = await application.ApplyQueryAsync(_mapper, query, cancellationToken);

                ValidaExistencia(result);

                // The plain secret is attached after mapping and returned to the caller here.
                // GetAplicacionAsync never fills it, so this response is the only chance to read
                // it.
                result.SecretoCliente = clientSecret;

                return result;
            }, TratarExcepcion);
        }

        public Task<Aplicacion<TUsuario>> PutAplicacionAsync(string id, Aplicacion<TUsuario> aplicacion,
                ODataQueryOptions<Aplicacion<TUsuario>>? query = null,
                CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaId(id);
                ValidaModelo(aplicacion);

                var application = await _servicioApplications.GetApplicationAsync(id, cancellationToken);

                string? clientSecret = null;
                bool actualizaApplication = false;

                // The incoming type is compared with the stored ClientType before the assignment
                // below overwrites it; moving that assignment first would hide the transition.
                // Public to confidential generates a new secret; confidential to public sends a
                // null secret.
                if (aplicacion.TipoCliente != TipoCliente.Publico
                        && application.ClientType == ClientType.Public)
                {
                    // Estaba en publico y lo cambian a privado
                    clientSecret = GenerateClientSecret();
                    actualizaApplication = true;
                }
                else if (aplicacion.TipoCliente == TipoCliente.Publico
                        && application.ClientType != ClientType.Public)
                {
                    // Estaba en privado y lo cambian a publico
                    actualizaApplication = true;
                }

                application.ClientType = aplicacion.TipoCliente switch
                {
                    TipoCliente.Confidencial => ClientType.Confidential,
                    TipoCliente.Publico => ClientType.Public,
                    _ => throw new ArgumentOutOfRangeException(nameof(aplicacion)),
                };
                application.DisplayName = aplicacion.Nombre;
                application.PostLogoutRedirectUris = aplicacion.UrisRedireccionLogout;
                application.RedirectUris = aplicacion.UrisRedireccionAutorizacion;
                application.BackchannelLogoutUris = aplicacion.UrisLogoutSecundario;
                application.BackchannelLogoutSessionRequired = aplicacion.RequiereSesionEnLogoutSecundario;
                application.ApplicationType = aplicacion.TipoAplicacion switch
                {
                    TipoAplicacion.FrontPrincipal => ApplicationType.MainFront,
                    TipoAplicacion.Autonoma => ApplicationType.Autonomous,
                    TipoAplicacion.NoAutonoma => ApplicationType.NonAutonomous,
                    TipoAplicacion.AutonomaPropia => ApplicationType.OwnedAutonomous,
                    TipoAplicacion.NoAutonomaPropia => ApplicationType.OwnedNonAutonomous,
                    _ => throw new ArgumentOutOfRangeException(nameof(aplicacion)),
                };
                application.ClientId = aplicacion.IdCliente;
                application.Image = aplicacion.Imagen;

                // Only a change of client type goes through the overload that takes a secret. A
                // client that stays confidential keeps its stored secret and gets no new one.
                if (actualizaApplication)
                {
                    application = await _servicioApplications.UpdateApplicationAsync(application, clientSecret, cancellationToken);
                }
                else
                {
                    application = await _servicioApplications.UpdateApplicationAsync(application, cancellationToken);
                }

                var result = await application.ApplyQueryAsync(_mapper, query, cancellationToken);
                ValidaExistencia(result);

                // Null unless this call generated a secret, that is, on a public to confidential
                // change.
                result.SecretoCliente = clientSecret;

                return result;
            }, TratarExcepcion);
        }

        public Task DeleteAplicacionAsync(string id, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaId(id);

                await _servicioApplications.RemoveApplicationAsync(id, cancellationToken);
            }, TratarExcepcion);
        }

        private Exception TratarExcepcion(Exception exception)
        {
            // Arm order matters: the guarded ExcepcionDeValidacion arms must come before the
            // unguarded one or they never match. The inner error list is carried into the new
            // ExcepcionModeloNoValido. ExcepcionDeServicio is reported as a dependency failure,
            // and anything else as a service failure.
            return exception switch
            {
                ExcepcionDeModelo => this.CreaYRegistraExcepcionDeValidacion(exception),
                ExcepcionDeValidacion ex when ex.InnerException is ExcepcionModeloNoValido ex2
                    => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoValido(ex2.Errores, exception)),
                ExcepcionDeValidacion ex when ex.InnerException is ExcepcionModeloNoExiste
                    => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
                ExcepcionDeValidacion ex when ex.InnerException is ExcepcionModeloYaExiste
                    => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
                ExcepcionDeValidacion => this.CreaYRegistraExcepcionDeValidacion(exception),
                ExcepcionDeServicio => this.CreaYRegistraExcepcionDeDependencia(exception),
                ExcepcionDeDependencia => this.CreaYRegistraExcepcionDeDependencia(exception),

                // Basica
                _ => this.CreaYRegistraExcepcionDeServicio(exception),
            };
        }

        private string GenerateClientSecret()
        {
            // 18 bytes is a multiple of 3, so Base64 yields exactly 24 characters with no '='
            // padding. With the prefix, every secret is 29 characters long.
            var bytes = new byte[18];
            RandomNumberGenerator.Fill(bytes);
            var result = Convert.ToBase64String(bytes);
            // '/' and '+' become '0', so the part after the prefix holds only letters and digits.
            result = result.Replace('/', '0');
            result = result.Replace('_', '0');
            result = result.Replace('-', '0');
            result = result.Replace('+', '0');

            return $"OIDC-{result}";
        }

        private void ValidaModelo([NotNull] Aplicacion<TUsuario>? application)
        {
            var errores = new ModelStateDictionary();

            if (application == null)
            {
                // A null model fails at once with a single model-level error.
                errores.AddModelError(string.Empty, "Application cannot be null.");
                throw new ExcepcionModeloNoValido(errores);
            }
            else
            {
                // Id and secret are assigned only by the server; an empty or whitespace value
                // counts as not supplied. Both errors are collected and thrown together.
                if (application.Id != null && !string.IsNullOrWhiteSpace(application.Id))
                {
                    errores.AddModelError(nameof(Aplicacion<TUsuario>.Id), "Application Id cannot be externally determined.");
                }
                if (application.SecretoCliente != null && !string.IsNullOrWhiteSpace(application.SecretoCliente))
                {
                    errores.AddModelError(nameof(Aplicacion<TUsuario>.SecretoCliente), "Application ClientSecret cannot be externally determined.");
                }

            }

            if (errores.Count > 0)
            {
                throw new ExcepcionModeloNoValido(errores);
            }

        }

        private void ValidaId([NotNull] string? id)
        {
            var errores = new ModelStateDictionary();

            // Only null is rejected here; an empty or whitespace id passes on to the service.
            if (id == null)
            {
                errores.AddModelError(string.Empty, "Application id cannot be null.");
                throw new ExcepcionModeloNoValido(errores);
            }
        }

        private void ValidaExistencia([NotNull] Aplicacion<TUsuario>? application)
        {
            if (application == null)
            {
                throw new ExcepcionModeloNoExiste();
            }
        }
    }
}
