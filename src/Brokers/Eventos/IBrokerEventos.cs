/*
 * Extends the Identity event broker contract with subscribe, unsubscribe and publish operations
 * for the creation of an OpenId application.
 */
using Dalrazo.Identity.Brokers.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Brokers.Eventos
{
    public interface IBrokerEventos<TUser> : Identity.Brokers.Eventos.IBrokerEventos<TUser> where TUser : User<TUser>
    {
        /// <summary>
        /// Handlers receive the created application and return nothing, so publishers cannot
        /// observe their outcome.
        /// </summary>
        public delegate void OnApplicationCreated(Application<TUser> application);


        void SubscribeApplicationCreated(OnApplicationCreated onApplicationCreated);
        void UnsubscribeApplicationCreated(OnApplicationCreated onApplicationCreated);
        void PublishApplicationCreated(Application<TUser> application);
    }
}
