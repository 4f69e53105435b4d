/*
 * Extends the OpenIddict application manager with backchannel logout settings held in an extended
 * application store. The constructor passes the store to the base manager and also keeps it as the
 * more specific type, so the extra getters and setters can be called. Each PopulateAsync override
 * first runs the base copy. Only when the descriptor is an OpenIdApplicationDescriptor does it
 * then move the logout URIs and the session-required flag between the entity and the descriptor.
 * The explicit interface members take untyped objects, cast them to TApplication and forward them
 * to the typed methods or to the store, so an object of the wrong type throws
 * InvalidCastException.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.Extensions;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.OpenId.OpenIddict.Core.Managers
{
    public class OpenIdApplicationManager<TApplication> :
        OpenIddictApplicationManager<TApplication>,
        IOpenIdApplicationManager
        where TApplication : class
    {
        public OpenIdApplicationManager(
                IOpenIddictApplicationCache<TApplication> cache,
                ILogger<OpenIdApplicationManager<TApplication>> logger,
                IOptionsMonitor<OpenIddictCoreOptions> options,
                IOpenIdApplicationStore<TApplication> store)
                : base(cache, logger, options, store)
        {
            Store = store;
        }

        /// <summary>
        /// Same instance given to the base constructor, typed as the extended store so that members
        /// missing from the base store interface can be called.
        /// </summary>
        protected IOpenIdApplicationStore<TApplication> Store { get; }

        public ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(TApplication application, CancellationToken cancellationToken = default)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return Store.GetBackchannelLogoutSessionRequiredAsync(application, cancellationToken);
        }

        public ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(TApplication application, CancellationToken cancellationToken = default)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return Store.GetBackchannelLogoutUrisAsync(application, cancellationToken);
        }
        /// <summary>
        /// Copies from the entity to the descriptor. The URI list is cleared first so repeated
        /// calls do not pile up entries. Each stored string must be non-empty and parse as an
        /// absolute URI that is not an implicit file path. Otherwise an ArgumentException stops the
        /// loop, and the URIs added before the bad one stay in the descriptor.
        /// </summary>
        public override async ValueTask PopulateAsync(OpenIddictApplicationDescriptor descriptor, TApplication application, CancellationToken cancellationToken = default)
        {
            await base.PopulateAsync(descriptor, application, cancellationToken);

            if (descriptor is OpenIdApplicationDescriptor des)
            {
                des.BackchannelLogoutSessionRequired = await Store.GetBackchannelLogoutSessionRequiredAsync(application, cancellationToken);

                des.BackchannelLogoutUris.Clear();
                foreach (var uri in await Store.GetBackchannelLogoutUrisAsync(application, cancellationToken))
                {
                    if (string.IsNullOrEmpty(uri))
                    {
                        throw new ArgumentException(Resources.ID0213);
                    }

                    // Ensure the backchannel logout uri is valid.
                    if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? address) || address.IsImplicitFileUri())
                    {
                        throw new ArgumentException(Resources.ID0214);
                    }

                    des.BackchannelLogoutUris.Add(address);
                }
            }
        }
        /// <summary>
        /// Copies from the descriptor to the entity. URIs are written back by OriginalString, so
        /// the stored text is exactly what was parsed in, not a normalised form.
        /// </summary>
        public override async ValueTask PopulateAsync(TApplication token, OpenIddictApplicationDescriptor descriptor, CancellationToken cancellationToken = default)
        {
            await base.PopulateAsync(token, descriptor, cancellationToken);

            if (descriptor is OpenIdApplicationDescriptor des)
            {
                await Store.SetBackchannelLogoutUrisAsync(token, des.BackchannelLogoutUris.Select(uri => uri.OriginalString).ToImmutableArray(), cancellationToken);
                await Store.SetBackchannelLogoutSessionRequiredAsync(token, des.BackchannelLogoutSessionRequired, cancellationToken);
            }
        }
        ValueTask<bool> IOpenIdApplicationManager.GetBackchannelLogoutSessionRequiredAsync(object application, CancellationToken cancellationToken)
            => GetBackchannelLogoutSessionRequiredAsync((TApplication)application, cancellationToken);

        ValueTask<ImmutableArray<string>> IOpenIdApplicationManager.GetBackchannelLogoutUrisAsync(object application, CancellationToken cancellationToken)
            => GetBackchannelLogoutUrisAsync((TApplication)application, cancellationToken);

        /// <summary>
        /// The store's typed sequence is returned as IAsyncEnumerable&lt;object&gt; through
        /// interface covariance, which works because TApplication is constrained to a reference
        /// type.
        /// </summary>
        IAsyncEnumerable<object> IOpenIdApplicationManager.FindBySubjectAsync(string subject, CancellationToken cancellationToken)
            => Store.FindBySubjectAsync(subject, cancellationToken);

        ValueTask<string?> IOpenIdApplicationManager.GetSubjectAsync(object application, CancellationToken cancellationToken)
            => Store.GetSubjectAsync((TApplication)application, cancellationToken);
    }
}
