using Dalrazo.Eventos;
using Dalrazo.OpenId.Modelos.Dominio;

using System.Text.Json;

namespace Dalrazo.OpenId.Eventos;


/// <summary>
/// Se invoca cuando se crea una <see cref="Application{TKey}"/>
/// </summary>
public class EventoApplicationCreated:EventoBase
{


	/// <inheritdoc cref="Modelos.Dominio.Application{TKey}.Id"/>
	public required virtual string Id { get; set; }

	/// <inheritdoc cref="Modelos.Dominio.Application{TKey}.ApplicationType"/>
	public virtual ApplicationType ApplicationType { get; set; }

	/// <inheritdoc cref="Modelos.Dominio.Application{TKey}.ClientId"/>
	public required virtual string ClientId { get; set; }

	/// <inheritdoc cref="Modelos.Dominio.Application{TKey}.ClientType"/>
	public virtual ClientType ClientType { get; set; }

	/// <see cref="Modelos.Dominio.Application{TKey}.DisplayName"/>
	public virtual string? DisplayName { get; set; }

	/// <see cref="Modelos.Dominio.Application{TKey}.PostLogoutRedirectUris"/>
	public virtual string[]? PostLogoutRedirectUris { get; set; }

	/// <see cref="Modelos.Dominio.Application{TKey}.Properties"/>
	public new virtual Dictionary<string, JsonElement>? Properties { get; set; }

	/// <see cref="Modelos.Dominio.Application{TKey}.RedirectUris"/>
	public virtual string[]? RedirectUris { get; set; }

	/// <see cref="Modelos.Dominio.Application{TKey}.Requirements"/>
	public virtual string[]? Requirements { get; set; }

	/// <see cref="Modelos.Dominio.Application{TKey}.Settings"/>
	public virtual Dictionary<string, string>? Settings { get; set; }

	/// <see cref="Application{TKey}.Image"/>
	public virtual string? Image { get; set; }

	/// <summary>
	/// El id del usuario
	/// </summary>
	public required virtual string UserId { get; set; }

	/// <inheritdoc cref="Application{TKey}.BackchannelLogoutUris"/>
	public virtual string[] BackchannelLogoutUris { get; set; }

	/// <inheritdoc cref="Application{TKey}.BackchannelLogoutSessionRequired"/>
	public virtual bool BackchannelLogoutSessionRequired { get; set; }
}
