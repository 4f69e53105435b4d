/*
 * Runs as a hosted background service that reacts to application-created events. Each event is
 * queued together with the user of the request that published it. A single loop then handles the
 * events one by one, each in its own DI scope with a rebuilt HttpContext. Subclasses supply the
 * actual work through the abstract ExecuteAsync overload.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Brokers.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;
using System.Security.Claims;
using System.Threading.Channels;

namespace Dalrazo.OpenId.Servicios.EventListeners
{
    public abstract class ApplicationCreatedEventListener<TUser> : BackgroundService, ILoggable 
        where TUser : User<TUser>
    {
        /// <summary>
        /// An unbounded channel means TryWrite fails only once the channel is completed. Disabling
        /// synchronous continuations keeps the reader's processing off the publishing request
        /// thread.
        /// </summary>
        private readonly Channel<(Application<TUser> application, ClaimsPrincipal claimsPrincipal)> _channel = Channel.CreateUnbounded<(Application<TUser> application, ClaimsPrincipal claimsPrincipal)>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        });

        private readonly IBrokerEventos<TUser> _brokerEventos;
        private readonly IServiceProvider _servicios;
        private readonly IServicioLogs _logs;
        private readonly IHttpContextAccessor _contextAccessor;


        public ApplicationCreatedEventListener(
            IHttpContextAccessor contextAccessor,
            IBrokerEventos<TUser> brokerEventos,
            IServiceProvider servicios,
            IServicioLogs logs) 
        { 
            _brokerEventos = brokerEventos;
            _servicios = servicios;
            _logs = logs;
            _contextAccessor = contextAccessor;
        }

        public IServicioLogs Logs => _logs;

        protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Subscription starts only when the service runs, so events published earlier are
                // never queued.
                _brokerEventos.SubscribeApplicationCreated(OnApplicationCreated);

                this.RegistraInformacion("Subscrito a eventos");

                // Events are awaited sequentially, so a slow handler delays all later ones.
                await foreach ((Application<TUser> application, ClaimsPrincipal claimsPrincipal) in _channel.Reader.ReadAllAsync(stoppingToken))
                {
                    await ExecuteAsync(application, claimsPrincipal, stoppingToken);
                }

            }
            finally
            {
                // Runs on cancellation or failure, so the broker does not keep a handler for a
                // stopped service.
                _brokerEventos.UnsubscribeApplicationCreated(OnApplicationCreated);

                this.RegistraInformacion("Subscripción cancelada");

            }
        }

        private void OnApplicationCreated(Application<TUser> application)
        {
            // The user is captured here because the request's HttpContext is gone by the time the
            // background loop runs. This requires publishing from inside an HTTP request.
            if(!_channel.Writer.TryWrite((application, _contextAccessor.HttpContext.User)))
                this.CrearYRegistraExcepcionDeServicioCritico(new Exception($"No se ha podido encolar la aplicación {application.Id}"));

            this.RegistraInformacion("Evento encolado");
        }

        private async Task ExecuteAsync(Application<TUser> application, ClaimsPrincipal claimsPrincipal, CancellationToken cancellationToken)
        {
            this.RegistraInformacion("Inicio de tratamiento de evento");

            try
            {
                // A fresh scope per event keeps scoped services separate between events and
                // disposes them afterwards.
                using (IServiceScope scope = _servicios.CreateScope())
                {
                    // Scoped services that read IHttpContextAccessor see the publishing user
                    // rather than no context.
                    scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = claimsPrincipal };

                    await ExecuteAsync(application, scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e) 
            { 
                // Exceptions are logged and swallowed so one failing event does not end the read
                // loop.
                this.CrearYRegistraExcepcionDeDependencia(e);
            }

            this.RegistraInformacion("Fin de tratamiento de evento");
        }

        /// <summary>
        /// Implemented by subclasses to do the per-event work with services resolved from the
        /// supplied scope.
        /// </summary>
        protected abstract Task ExecuteAsync(Application<TUser> application, IServiceProvider serviceProvider, CancellationToken cancellationToken);

    }

}
