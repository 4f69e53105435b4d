using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores;

/// <summary>
/// Proporciona métodos para administrar el almacenamiento persistente de instancias de ámbito.
/// </summary>
public class OpenIdEntityFrameworkCoreScopeStore
    : OpenIdEntityFrameworkCoreScopeStore<OpenIdEntityFrameworkCoreScope, string>
{
    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="OpenIdEntityFrameworkCoreScopeStore"/> .
    /// </summary>
    /// <param name="cache">El caché de memoria para almacenar los datos en caché.</param>
    /// <param name="context">El contexto de la base de datos donde se almacenará el catálogo.</param>
    /// <param name="options">Opciones de configuración para el ámbito.</param>
    public OpenIdEntityFrameworkCoreScopeStore(
        IMemoryCache cache,
        IOpenIddictEntityFrameworkCoreContext context,
        IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
        : base(cache, context, options)
    { }
}

/// <summary>
/// Proporciona métodos para administrar el almacenamiento persistente de instancias de ámbito.
/// </summary>
/// <typeparam name="TScope">El tipo que encapsula a un ámbito de los usados por OpenIdDict.</typeparam>
/// <typeparam name="TKey">El tipo usado para la clave principal del ámbito.</typeparam>
public class OpenIdEntityFrameworkCoreScopeStore<TScope, TKey> : OpenIddictEntityFrameworkCoreScopeStore<TScope, TKey>, IOpenIdScopeStore<TScope>
    where TScope : OpenIdEntityFrameworkCoreScope<TKey>
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// Inicializa una nueva instancia de la clase <see cref="OpenIdEntityFrameworkCoreScopeStore{TScope, TKey}"/>.
    /// </summary>
    /// <param name="cache">El caché de memoria para almacenar los datos en caché.</param>
    /// <param name="context">El contexto de la base de datos donde se almacenará el catálogo.</param>
    /// <param name="options">Opciones de configuración para el ámbito.</param>
    public OpenIdEntityFrameworkCoreScopeStore(
        IMemoryCache cache,
        IOpenIddictEntityFrameworkCoreContext context,
        IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
        : base(cache, context, options)
    { }
}
