using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using OpenIddict.Extensions;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Models;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using static OpenIddict.Abstractions.OpenIddictExceptions;

namespace Dalrazo.OpenId.OpenIddict.Core.Managers;

public class OpenIdTokenManager<TToken>: OpenIddictTokenManager<TToken>, IOpenIdTokenManager where TToken: class
{
    /// <summary>
    /// The store is kept here with its extended type so the session accessors are reachable; the
    /// base class only sees the standard store interface.
    /// </summary>
    public OpenIdTokenManager(
        IOpenIdTokenCache<TToken> cache,
        ILogger<OpenIdTokenManager<TToken>> logger,
        IOptionsMonitor<OpenIddictCoreOptions> options,
        IOpenIdTokenStore<TToken> store): base(cache, logger, options, store)
    {
        Store = store;
    }

    /// <summary>
    /// Gets the store associated with the current manager.
    /// </summary>
    protected IOpenIdTokenStore<TToken> Store { get; }
    
    /// <summary>
    /// Gets the cache associated with the current manager.
    /// </summary>
    protected new IOpenIdTokenCache<TToken> Cache => (IOpenIdTokenCache<TToken>) base.Cache;

    /// <summary>
    /// Retrieves the list of tokens corresponding to the specified session identifier.
    /// </summary>
    /// <param name="identifier">The session identifier associated with the tokens.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The tokens corresponding to the specified session identifier.</returns>
    public virtual IAsyncEnumerable<TToken> FindBySessionIdAsync(
        string identifier, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(identifier))
        {
            throw new ArgumentException(Resources.ID0195, nameof(identifier));
        }
    
        // The entity cache is bypassed when entity caching is disabled; otherwise the lookup goes
        // through the cache, whose results may not match the identifier exactly.
        var tokens = Options.CurrentValue.DisableEntityCaching ?
            Store.FindBySessionIdAsync(identifier, cancellationToken) :
            this.Cache.FindBySessionIdAsync(identifier, cancellationToken);
            
        // Unless additional filtering is disabled, each returned token is re-read from the store
        // and kept only on an exact match, so a lenient store or cache query cannot leak tokens
        // from another session.
        return Options.CurrentValue.DisableAdditionalFiltering ? tokens : Iterator(cancellationToken);
        
        // A local iterator lets the argument check above run as soon as the method is called,
        // instead of being deferred until enumeration starts.
        async IAsyncEnumerable<TToken> Iterator([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var token in tokens.WithCancellation(cancellationToken))
            {
                var value = await Store.GetSessionIdAsync(token, cancellationToken);;
                // Ordinal comparison makes the match case-sensitive and culture-independent; a
                // token whose stored session is null never matches, since the identifier cannot be
                // null or empty here.
                if (string.Equals(value, identifier, StringComparison.Ordinal))
                {
                    yield return token;
                }
            }
        }
    }
    
    /// <summary>
    /// Retrieves the session identifier associated with a token.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The session identifier associated with the token.</returns>
    public ValueTask<string?> GetSessionIdAsync(TToken token, CancellationToken cancellationToken = default)
        {
            if (token is null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            return Store.GetSessionIdAsync(token, cancellationToken);
        }
    
    /// <summary>
    /// Instantiates a new token model and populates it using the specified descriptor.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <param name="descriptor">The token descriptor.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>A task that can be used to monitor the asynchronous operation.</returns>
    public override async ValueTask PopulateAsync(TToken token, OpenIddictTokenDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        await base.PopulateAsync(token, descriptor, cancellationToken);
        
        // Only the extended descriptor carries a session; a plain descriptor leaves the token's
        // session value untouched.
        if (descriptor is OpenIdTokenDescriptor openIdTokenDescriptor)
        {
            // The base call runs first so the standard properties are set before the session value
            // is added; a null session is passed through as it stands.
            await Store.SetSessionIdAsync(token, openIdTokenDescriptor.SessionId!, cancellationToken);
        }
    }
    
    /// <summary>
    /// Populates the token model using the received descriptor.
    /// </summary>
    /// <param name="descriptor">The descriptor used to populate the token.</param>
    /// <param name="token">The token.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>A task that can be used to monitor the asynchronous operation.</returns>
    public override async ValueTask PopulateAsync(
        OpenIddictTokenDescriptor descriptor, TToken token, CancellationToken cancellationToken = default)
    {
        await base.PopulateAsync(descriptor, token, cancellationToken);

        if (descriptor is OpenIdTokenDescriptor openIdTokenDescriptor)
        {
            // This overwrites any session value already on the descriptor, including setting it to
            // null when the token has none.
            openIdTokenDescriptor.SessionId = await Store.GetSessionIdAsync(token, cancellationToken);;
        }
    }

    #region Explicit implementations

    /// <summary>
    /// The untyped interface members forward to the typed ones so that callers without the token
    /// type share the same validation, cache choice and filtering.
    /// </summary>
    IAsyncEnumerable<object> IOpenIdTokenManager.FindBySessionIdAsync(
        string identifier, CancellationToken cancellationToken)
        => FindBySessionIdAsync(identifier, cancellationToken);

    /// <summary>
    /// The cast throws an invalid cast exception when the object is not a token of this manager's
    /// type.
    /// </summary>
    ValueTask<string?> IOpenIdTokenManager.GetSessionIdAsync(object token, CancellationToken cancellationToken)
        => GetSessionIdAsync((TToken) token, cancellationToken);

    #endregion
}
