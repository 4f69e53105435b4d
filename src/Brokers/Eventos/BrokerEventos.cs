/*
 * Implements the OpenId event broker on top of the Identity one. It adds an in-process
 * application-created event that publishers raise and listeners subscribe to or unsubscribe from.
 */
using Dalrazo.Identity.Brokers.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Brokers.Eventos
{
    public class BrokerEventos<TUser> : Identity.Brokers.Eventos.BrokerEventos<TUser>, IBrokerEventos<TUser> where TUser : User<TUser>
    {
        private event IBrokerEventos<TUser>.OnApplicationCreated _onApplicationCreated;

        public void PublishApplicationCreated(Application<TUser> application)
        { 
            // With no subscribers the event is null and publishing does nothing. Handlers run
            // synchronously on the publisher's thread, in subscription order.
            _onApplicationCreated?.Invoke(application);
        }

        public void SubscribeApplicationCreated(IBrokerEventos<TUser>.OnApplicationCreated onApplicationCreated)
        { 
            _onApplicationCreated += onApplicationCreated;
        }

        public void UnsubscribeApplicationCreated(IBrokerEventos<TUser>.OnApplicationCreated onApplicationCreated)
        {
            // Removing a handler that was never added leaves the event unchanged.
            _onApplicationCreated -= onApplicationCreated;
        }
    }
}
