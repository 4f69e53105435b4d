/*
 * Extends OpenIddict's authorization manager with a session identifier kept on each authorization.
 * Lookups by session use the cache or the store, depending on the core options, and are then
 * re-checked against the stored value. The PopulateAsync overrides copy the session id after the
 * base copy.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;

namespace Dalrazo.OpenId.OpenIddict.Core.Managers
{
    public class OpenIdAuthorizationManager<TAuthorization>(
        IOpenIddictAuthorizationCache<TAuthorization> cache,
        ILogger<OpenIddictAuthorizationManager<TAuthorization>> logger,
        IOptionsMonitor<OpenIddictCoreOptions> options,
        IOpenIdAuthorizationStore<TAuthorization> store)
        : OpenIddictAuthorizationManager<TAuthorization>(cache, logger, options, store), IOpenIdAuthorizationManager
        where TAuthorization : class
    {
        /// <summary>
        /// Typed as the derived store so the session-id calls need no cast from the base store.
        /// </summary>
        protected IOpenIdAuthorizationStore<TAuthorization> Store { get; } = store;

        /// <summary>
        /// The registered cache must implement IOpenIdAuthorizationCache, or this cast throws
        /// InvalidCastException when first used.
        /// </summary>
        protected new IOpenIdAuthorizationCache<TAuthorization> Cache => (IOpenIdAuthorizationCache<TAuthorization>)base.Cache;
        /// <summary>
        /// This method is not an iterator itself, so the empty-identifier check throws at call
        /// time, while the filtering below runs only as results are enumerated.
        /// </summary>
        public virtual IAsyncEnumerable<TAuthorization> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(identifier))
                throw new ArgumentException(Resources.ID0195, nameof(identifier));

            var authorizations = Options.CurrentValue.DisableEntityCaching ?
               Store.FindBySessionIdAsync(identifier, cancellationToken) :
               Cache.FindBySessionIdAsync(identifier, cancellationToken);

            if (Options.CurrentValue.DisableAdditionalFiltering)
                return authorizations;

            return Filter(cancellationToken);
            async IAsyncEnumerable<TAuthorization> Filter([EnumeratorCancellation] CancellationToken cancellationToken)
            {
                await foreach (var authorization in authorizations)
                {
                    // Keeps only exact, case-sensitive matches with the stored session id,
                    // whatever the cache or store lookup returned.
                    if (string.Equals(await Store.GetSessionIdAsync(authorization, cancellationToken), identifier, StringComparison.Ordinal))
                    {
                        yield return authorization;
                    }
                }
            }
        }

        public ValueTask<string?> GetSessionIdAsync(TAuthorization authorization, CancellationToken cancellationToken = default)
        {
            if (authorization == null)
                throw new ArgumentNullException(nameof(authorization));

            return Store.GetSessionIdAsync(authorization, cancellationToken);
        }

        /// <summary>
        /// Fills an entity from a descriptor: base fields first, then the session id, but only when
        /// the descriptor is the extended type.
        /// </summary>
        public override async ValueTask PopulateAsync(TAuthorization authorization, OpenIddictAuthorizationDescriptor descriptor, CancellationToken cancellationToken = default)
        {
            await base.PopulateAsync(authorization, descriptor, cancellationToken);

            if (descriptor is OpenIdAuthorizationDescriptor rich)
            {
                // The value is written as it is, null included, because the ! only silences the
                // nullable warning.
                await Store.SetSessionIdAsync(authorization, rich.SessionId!, cancellationToken);
            }
        }

        /// <summary>
        /// Works in the reverse direction: fills a descriptor from an entity and adds the session
        /// id for the extended descriptor type.
        /// </summary>
        public override async ValueTask PopulateAsync(OpenIddictAuthorizationDescriptor descriptor, TAuthorization authorization, CancellationToken cancellationToken = default)
        {
            await base.PopulateAsync(descriptor, authorization, cancellationToken);

            if (descriptor is OpenIdAuthorizationDescriptor rich)
            {
                rich.SessionId = await Store.GetSessionIdAsync(authorization, cancellationToken);
            }
        }


        /// <summary>
        /// Returns the typed sequence as IAsyncEnumerable&lt;object&gt;, which covariance allows
        /// because TAuthorization is a reference type.
        /// </summary>
        IAsyncEnumerable<object> IOpenIdAuthorizationManager.FindBySessionIdAsync(
             string identifier,
             CancellationToken cancellationToken)
          => FindBySessionIdAsync(identifier, cancellationToken);

        /// <summary>
        /// A token of another type throws InvalidCastException here, while null passes the cast and
        /// is then rejected with ArgumentNullException.
        /// </summary>
        ValueTask<string?> IOpenIdAuthorizationManager.GetSessionIdAsync(
             object token,
             CancellationToken cancellationToken)
           => GetSessionIdAsync((TAuthorization)token, cancellationToken);
    }
}
