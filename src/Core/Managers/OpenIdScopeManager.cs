/*
 * Scope manager that adds no behaviour of its own: it hands the cache, logger, options and store
 * to OpenIddict's scope manager and exposes it as IOpenIdScopeManager.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Stores;

namespace Dalrazo.OpenId.Core.Managers;

public class OpenIdScopeManager<TScope>(
    IOpenIddictScopeCache<TScope> cache,
    ILogger<OpenIddictScopeManager<TScope>> logger,
    IOptionsMonitor<OpenIddictCoreOptions> options,
    IOpenIdScopeStore<TScope> store) : OpenIddictScopeManager<TScope>(cache, logger, options, store), IOpenIdScopeManager where TScope : class
{

}
