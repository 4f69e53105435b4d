// Sustituto de Dalrazo.Identity.Brokers.Eventos (paquete del marco Dalrazo): la base del broker de
// eventos de identidad que amplía el de OpenId de una versión anterior.
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Brokers.Eventos;

public interface IBrokerEventos<TUser> where TUser : User<TUser>
{
}

public class BrokerEventos<TUser> : IBrokerEventos<TUser> where TUser : User<TUser>
{
}
