// Sustituto de Dalrazo.Identity.Brokers.BasesDeDatos (paquete del marco Dalrazo): el acceso a las
// entidades de identidad que leen los servicios de OpenId.
using Dalrazo.Identity.Modelos.Dominio;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.Identity.Brokers.BasesDeDatos;

public interface IBrokerBaseDeDatos<TUser> where TUser : User<TUser>
{
	IQueryable<UserScope<TUser>> UserScopes { get; }

	IQueryable<UserRole<TUser>> UserRoles { get; }

	IQueryable<Scope<TUser>> Scopes { get; }
}

/// <summary>
/// Broker de identidad sobre el contexto EF del anfitrión.
/// </summary>
public class BrokerBaseDeDatosEF<TContext, TUser>(TContext p_contexto) : IBrokerBaseDeDatos<TUser>
	where TContext : DbContext where TUser : User<TUser>
{
	protected TContext Contexto { get; } = p_contexto;

	public IQueryable<UserScope<TUser>> UserScopes => Contexto.Set<UserScope<TUser>>();

	public IQueryable<UserRole<TUser>> UserRoles => Contexto.Set<UserRole<TUser>>();

	public IQueryable<Scope<TUser>> Scopes => Contexto.Set<Scope<TUser>>();
}
