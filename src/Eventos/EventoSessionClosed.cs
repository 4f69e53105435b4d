using Dalrazo.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.Eventos;

/// <summary>
/// Driente de evento cuando se cierra una <see cref="Session{TKey}.Id"/> 
/// </summary>
public class EventoSessionClosed:EventoBase
{
	/// <inheritdoc cref="Session{TKey}.Id"/>
	public required virtual string Id { get; set; }

	/// <inheritdoc cref="Session{TKey}.ApplicationId"/>
	public virtual string? ApplicationId { get; set; }

	/// <inheritdoc cref="Session{TKey}.UserId"/>
	public virtual string? UserId { get; set; }

	/// <inheritdoc cref="Session{TKey}.ProviderName"/>
	public virtual string? ProviderName { get; set; }

	/// <inheritdoc cref="Session{TKey}.GeoLocation"/>
	public required virtual GeoLocation GeoLocation { get; set; }

	/// <inheritdoc cref="Session{TKey}.UserAgent"/>
	public virtual string? UserAgent { get; set; }

	/// <inheritdoc cref="Modelos.Dominio.System.CreationDate"/>
	public virtual DateTimeOffset? CreationDate { get; set; }

}
