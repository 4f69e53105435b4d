/*
 * Reads and deletes stored sessions through a database broker, and publishes a session-closed
 * event after each deletion. Every public operation runs its work inside TryCatch or TryCatchAsync
 * with TratarExcepcion, so anything thrown by ValidaId, ValidaExistencia, the broker or the event
 * publisher reaches the caller as a translated exception. Lookups use AsNoTracking, so returned
 * sessions are detached from the context. RemoveSessionAsync reads the session, deletes it, then
 * publishes the event, and each step runs only if the one before produced a session.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;

using Quartz;

using Dalrazo.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Brokers.BasesDeDatos;
using Dalrazo.OpenId.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;
using Dalrazo.OpenId.Recursos;

using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;

namespace Dalrazo.OpenId.Servicios.Dominio
{
	/// <summary>
	/// Servicio de dominio para la entidad <see cref="Session">Sesiones</see>.
	/// </summary>
	/// <inheritdoc cref="IServicioSessions{TUser}" />
	public class ServicioSessions<TUser>
		: IServicioSessions<TUser>, ILoggable
		where TUser : User<TUser>
	{
		private readonly IServicioLogs _logs;
		private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;
		private readonly IBrokerEventosInternos _brokerEventos;

		/// <summary>
		/// Inicializa una instancia de <see cref="ServicioSessions{TUser}"/>.
		/// </summary>
		/// <param name="logs"><inheritdoc cref="IServicio.Logs" path="/summary"/></param>
		/// <param name="baseDeDatos"><inheritdoc cref="IServicioSessions.BaseDeDatos" path="/summary"/></param>
		/// <param name="brokerEventos"><inheritdoc cref="IServicioSessions.BrokerEventos" path="/summary"/></param>
		public ServicioSessions(
			IServicioLogs logs,
			IBrokerBaseDeDatos<TUser> baseDeDatos,
			IBrokerEventosInternos brokerEventos
		)
		{
			// Only the logs dependency is rejected when null here; the database and event brokers
			// are stored as given.
			_logs = logs ?? throw new ArgumentNullException(nameof(logs));
			_baseDeDatos = baseDeDatos;
			_brokerEventos = brokerEventos;
		}

		/// <summary>
		/// Proporciona un <see cref="IServicioLogs">Proveedor de Logs</see>.
		/// </summary>
		public IServicioLogs Logs => _logs;

		/// <inheritdoc cref="IServicioSessions{TUser}.GetSessions" />
		public IQueryable<Session<TUser>> GetSessions()
		{
			// The IQueryable is returned without being executed; the query runs when the caller
			// enumerates it, so errors raised at that point occur outside this TryCatch.
			return this.TryCatch(
				delegado: () => _baseDeDatos.Sessions.AsNoTracking(),
				TratarExcepcion
			);
		}

		/// <inheritdoc cref="IServicioSessions{TUser}.ExistSessionAsync(string, CancellationToken)" />
		public Task<bool> ExistSessionAsync(
			string id,
			CancellationToken cancellationToken = default
		)
		{
			return this.TryCatchAsync(
				delegado: async () =>
				{
					// Only a null id is rejected; any other string goes straight into the query.
					ValidaId(id);

					// An unknown id yields false instead of throwing, unlike GetSessionAsync,
					// which treats a missing session as an error.
					return await _baseDeDatos.Sessions
						.AsNoTracking()
						.AnyAsync(s => s.Id == id, cancellationToken);
				},
				TratarExcepcion
			);
		}

		/// <inheritdoc cref="IServicioSessions{TUser}.GetSessionAsync(string, CancellationToken)" />
		public Task<Session<TUser>> GetSessionAsync(
			string id,
			CancellationToken cancellationToken = default
		)
		{
			return this.TryCatchAsync(
				delegado: async () =>
				{
					ValidaId(id);

					var sesion = await _baseDeDatos.Sessions
						.AsNoTracking()
						.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

					// FirstOrDefaultAsync returns null when nothing matches. That null becomes
					// ExcepcionModeloNoExiste, and TratarExcepcion then translates it for the
					// caller.
					ValidaExistencia(sesion);

					return sesion;
				},
				TratarExcepcion
			);
		}

	
		/// <inheritdoc cref="IServicioSessions{TUser}.RemoveSessionAsync(string, CancellationToken)" />
		public Task<Session<TUser>> RemoveSessionAsync(
			string id,
			CancellationToken cancellationToken = default
		)
		{
			return this.TryCatchAsync(
				delegado: async () =>
				{
					ValidaId(id);

					var sesion = await _baseDeDatos.Sessions
						.AsNoTracking()
						.FirstOrDefaultAsync(s => s.Id == id, cancellationToken);

					ValidaExistencia(sesion);

					// The broker's returned session replaces the one that was read, so the event
					// below is built from whatever the delete reports.
					sesion = await _baseDeDatos.DeleteSessionAsync(sesion);

					// This second check stops the method before any event is built or published if
					// the delete returned null.
					ValidaExistencia(sesion);

					// GeoLocation is copied field by field into a new instance rather than shared,
					// and this dereferences sesion.GeoLocation, so the deleted session must carry
					// one.
					var evento = new EventoSessionClosed
					{
						Id = sesion.Id,
						ApplicationId = sesion.ApplicationId,
						UserId = sesion.UserId,
						ProviderName = sesion.ProviderName,
						GeoLocation = new GeoLocation
						{
							Country = sesion.GeoLocation.Country,
							City = sesion.GeoLocation.City,
							Latitude = sesion.GeoLocation.Latitude,
							Longitude = sesion.GeoLocation.Longitude,
							IpAddress = sesion.GeoLocation.IpAddress,
							Region = sesion.GeoLocation.Region,
							ZipCode = sesion.GeoLocation.ZipCode
						},
						UserAgent = sesion.UserAgent,
						CreationDate = sesion.CreationDate

					};


					// Publishing happens after the delete. If it throws, the session is already
					// gone, and the caller receives the translated exception instead of the
					// session.
					await _brokerEventos.PublishAsync(evento);


					return sesion;
				},
				TratarExcepcion
			);
		}
		/// <summary>
		/// Trata una excepción ocurrida durante el progreso de la operación.
		/// </summary>
		/// <param name="exception">La excepción a tratar.</param>
		private Exception TratarExcepcion(Exception exception)
		{
			// The arms are tested top to bottom and the first match wins, so the specific
			// ExcepcionDeValidacion cases must stay above the general one. A validation wrapper
			// around ExcepcionModeloNoValido becomes a service exception, while NoExiste and
			// YaExiste are rewrapped and reported as validation errors.
			return exception switch
			{
				ExcepcionDeModelo
					=> this.CreaYRegistraExcepcionDeValidacion(exception),

				ExcepcionDeValidacion e
					when e.InnerException is ExcepcionModeloNoValido
					=> this.CreaYRegistraExcepcionDeServicio(exception),

				ExcepcionDeValidacion e
					when e.InnerException is ExcepcionModeloNoExiste
					=> this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),

				ExcepcionDeValidacion e
					when e.InnerException is ExcepcionModeloYaExiste
					=> this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),

				ExcepcionDeValidacion
					=> this.CreaYRegistraExcepcionDeValidacion(exception),

				ExcepcionDeServicio
					=> this.CreaYRegistraExcepcionDeDependencia(exception),

				ExcepcionDeDependencia
					=> this.CreaYRegistraExcepcionDeDependencia(exception),

				_
					=> this.CreaYRegistraExcepcionDeServicio(exception)
			};
		}

		/// <summary>
		/// Valida el id de un modelo <paramref name="id"/>.
		/// </summary>
		/// <param name="id">El id de el modelo a validar.</param>
		/// <exception cref="ExcepcionModeloNoValido"/>
		private static void ValidaId([NotNull] string id)
		{
			// The dictionary exists only to carry the error message into the thrown exception.
			var errors = new ModelStateDictionary();

			if (id is null)
			{
				errors.AddModelError(string.Empty, "Session id cannot be null.");

				throw new ExcepcionModeloNoValido(errors);
			}
		}

		/// <summary>
		/// Valida la existencia de un modelo <paramref name="session"/>.
		/// </summary>
		/// <param name="session">El modelo a validar.</param>
		/// <exception cref="ExcepcionModeloNoExiste"/>
		private static void ValidaExistencia([NotNull] object session)
		{
			// Taking object lets any model be checked. [NotNull] tells the compiler the argument
			// is non-null once the method returns normally, so callers can dereference it
			// afterwards.
			if (session is null)
			{
				throw new ExcepcionModeloNoExiste();
			}
		}
	}
}
