using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;

/// <summary>
/// Implementación especifica de EntityFrameworkCore para el almacenamiento de sesión.
/// </summary>
public class OpenIdEntityFrameworkCoreSessionStore : OpenIdEntityFrameworkCoreSessionStore
<
    OpenIdEntityFrameworkCoreSession,
    OpenIdEntityFrameworkCoreApplication,
    OpenIdEntityFrameworkCoreAuthorization,
    OpenIdEntityFrameworkCoreToken,
    string
>
{
    /// <summary>
    /// Inicializa una nueva instancia de la clase
    /// <see cref="OpenIdEntityFrameworkCoreSessionStore"/>.
    /// </summary>
    /// <param name="cache">El caché de memoria para almacenar los datos en caché.</param>
    /// <param name="context">El contexto de base de datos que se utiliza para tener acceso.</param>
    /// <param name="options">El conjunto de opciones usados para configurar la tienda de sesión.</param>
    public OpenIdEntityFrameworkCoreSessionStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
        : base(cache, context, options)
    { }
}
