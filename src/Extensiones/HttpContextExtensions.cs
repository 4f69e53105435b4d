using Microsoft.AspNetCore.Http;

namespace Dalrazo.OpenId.Extensiones;

/// <summary>
/// Extensiones de <see cref="HttpContext"/>.
/// </summary>
public static class HttpContextExtensions
{
	/// <summary>
	/// Items key shared by both methods; the id lives only for the current request. GetSessionId
	/// casts, so anything but a string stored here throws.
	/// </summary>
	private const string ItemSessionId = "SessionId";

	/// <summary>
	/// Retorna el <see cref="Sesion{TKey}.Id"/> de la <see cref="HttpContext"/>.
	/// </summary>
	/// <param name="httpContext"></param>
	/// <returns></returns>
	public static string? GetSessionId(this HttpContext httpContext)
		=> httpContext?.Items[ItemSessionId] is not null ? (string)httpContext.Items[ItemSessionId]! : null;

	/// <summary>
	/// Guarda el id de la sesion actual.
	/// </summary>
	/// <param name="httpContext"></param>
	/// <param name="sessionId"></param>
	public static void SetSessionId(this HttpContext httpContext, string sessionId)
		=> httpContext.Items[ItemSessionId] = sessionId;
}
