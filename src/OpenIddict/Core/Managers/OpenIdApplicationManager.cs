using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Cache;
using Dalrazo.OpenId.OpenIddict.Abstractions.Descriptors;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.Extensions;

namespace Dalrazo.OpenId.OpenIddict.Core.Managers;

/// <summary>
/// Extends the OpenIddict application manager with an owning subject and back-channel logout
/// settings. Client secrets are hashed and checked with the Identity password hasher for TUser.
/// </summary>
public class OpenIdApplicationManager<TApplication, TUser>(
    IOpenIdApplicationCache<TApplication> cache,
    ILogger<OpenIdApplicationManager<TApplication, TUser>> logger,
    IOptionsMonitor<OpenIddictCoreOptions> options,
    IOpenIdApplicationStore<TApplication> store, 
    IPasswordHasher<TUser> passwordHasher)
    : OpenIddictApplicationManager<TApplication>(cache, logger, options, store), IOpenIdApplicationManager
    where TApplication : class where TUser : class
{
    /// <summary>
    /// Kept as the extended store type so the subject and back-channel members can be called
    /// without casting.
    /// </summary>
    protected IOpenIdApplicationStore<TApplication> Store { get; } = store;
    protected IPasswordHasher<TUser> PasswordHasher { get; } = passwordHasher;

    /// <summary>
    /// The cast holds because the constructor passes this same IOpenIdApplicationCache to the base
    /// manager.
    /// </summary>
    protected new IOpenIdApplicationCache<TApplication> Cache => (IOpenIdApplicationCache<TApplication>)base.Cache;

    /// <summary>
    /// Retrieves the applications associated with the specified subject.
    /// </summary>
    /// <param name="subject">The subject associated with the applications.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The asynchronous enumeration of applications corresponding to the specified subject.</returns>
    public IAsyncEnumerable<TApplication> FindBySubjectAsync(string subject, CancellationToken cancellationToken = default)
    {
        // Null and empty are both rejected, so the store is never queried with an empty subject.
        if (string.IsNullOrEmpty(subject))
        {
            throw new ArgumentException(Resources.ID0198, nameof(subject));
        }

        // The option is read on each call through IOptionsMonitor, so a change takes effect
        // without rebuilding the manager.
        var applications = Options.CurrentValue.DisableEntityCaching ? Store.FindBySubjectAsync(subject, cancellationToken) : Cache.FindBySubjectAsync(subject, cancellationToken);

        // With filtering disabled, the store's or cache's results are returned unchecked.
        if (Options.CurrentValue.DisableAdditionalFiltering)
        {
            return applications;
        }
        // Note: Store implementations are not guaranteed to support applying post-actions filtering using LINQ.
        // To ensure the value returned by the store is always correctly checked, the following expression
        // is manually compiled to an iterator and an explicit check is made on each element returned.

        return Core(cancellationToken);

        // A local iterator keeps the subject check above eager, so a bad subject throws when
        // FindBySubjectAsync is called rather than on first enumeration.
        async IAsyncEnumerable<TApplication> Core([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var value in applications.WithCancellation(cancellationToken))
            {
                // Each result costs one extra store call to read its subject.
                var applicationSubject = await Store.GetSubjectAsync(value, cancellationToken);
                // Ordinal, so the match is case-sensitive. An application whose stored subject is
                // null never matches, because the subject argument is never null here.
                if (!string.Equals(applicationSubject, subject, StringComparison.Ordinal))
                {
                    continue;
                }

                yield return value;
            }
        }
    }

    /// <summary>
    /// Retrieves the subject associated with an application.
    /// </summary>
    /// <param name="application">The application.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The unique identifier associated with the application.</returns>
    public ValueTask<string?> GetSubjectAsync(TApplication application, CancellationToken cancellationToken = default)
    {
        if (application == null)
        {
            throw new ArgumentNullException(nameof(application));
        }

        return Store.GetSubjectAsync(application, cancellationToken);
    }

    /// <summary>
    /// Determines whether the client requires a back-channel logout session
    /// to be sent along the logout token when the back-channel logout URI is invoked.
    /// </summary>
    /// <param name="application">The application.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>
    /// A <see cref="ValueTask{TResult}"/> that can be used to monitor the asynchronous operation,
    /// whose result returns <c>true</c> if the back-channel logout session is required, <c>false</c> otherwise.
    /// </returns>
    public ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(TApplication application, CancellationToken cancellationToken = default)
    {
        if (application == null)
        {
            throw new ArgumentNullException(nameof(application));
        }

        return Store.GetBackchannelLogoutSessionRequiredAsync(application, cancellationToken);
    }

    /// <summary>
    /// Retrieves the URIs associated with an application that are
    /// used to determine where to send the logout token when the back-channel logout URI is invoked.
    /// </summary>
    /// <param name="application">The application.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The back-channel logout URIs corresponding to the application.</returns>
    public ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(TApplication application, CancellationToken cancellationToken = default)
    {
        if (application == null)
        {
            throw new ArgumentNullException(nameof(application));
        }

        return Store.GetBackchannelLogoutUrisAsync(application, cancellationToken);
    }

    /// <summary>
    /// Populates an application using an application descriptor.
    /// </summary>
    /// <param name="descriptor">The application descriptor.</param>
    /// <param name="application">The application to populate.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    public override async ValueTask PopulateAsync(OpenIddictApplicationDescriptor descriptor, TApplication application, CancellationToken cancellationToken = default)
    {
        // Fills the descriptor's standard fields from the application first. The lines below then
        // read the subject and back-channel settings from the store.
        await base.PopulateAsync(descriptor, application, cancellationToken);

        // A plain OpenIddictApplicationDescriptor gets only the standard fields. Subject and
        // back-channel settings need the extended descriptor.
        if (descriptor is OpenIdApplicationDescriptor openIdApplicationDescriptor)
        {
            openIdApplicationDescriptor.Subject = await Store.GetSubjectAsync(application, cancellationToken);

            openIdApplicationDescriptor.BackchannelLogoutSessionRequired = await Store.GetBackchannelLogoutSessionRequiredAsync(application, cancellationToken);
            // Cleared first so a reused descriptor holds only the stored URIs, with no leftovers
            // or duplicates from an earlier fill.
            openIdApplicationDescriptor.BackchannelLogoutUris.Clear();
            foreach (var uri in await Store.GetBackchannelLogoutUrisAsync(application, cancellationToken))
            {
                // A bad stored URI makes the whole call throw. It is not skipped, and the
                // descriptor may then be left partly filled.
                if (string.IsNullOrEmpty(uri))
                {
                    throw new ArgumentException(Resources.ID0213);
                }

                // Only absolute URIs pass, and any that IsImplicitFileUri reports are rejected
                // too. The parsed Uri, not the raw string, is what gets added.
                if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? address) || address.IsImplicitFileUri())
                {
                    throw new ArgumentException(Resources.ID0214);
                }

                openIdApplicationDescriptor.BackchannelLogoutUris.Add(address);
            }
        }

    }

    /// <summary>
    /// Populates a descriptor using an application instance.
    /// </summary>
    /// <param name="application">The application instance.</param>
    /// <param name="descriptor">The descriptor to populate.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    public override async ValueTask PopulateAsync(TApplication application, OpenIddictApplicationDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        await base.PopulateAsync(application, descriptor, cancellationToken);

        // Subject and back-channel settings reach the application only from an
        // OpenIdApplicationDescriptor. Any other descriptor leaves them as they were.
        if (descriptor is OpenIdApplicationDescriptor openIdApplicationDescriptor)
        {
            // OriginalString writes the URI text back as it was parsed, not a normalized form, so
            // reading and then writing keeps the stored strings unchanged.
            await Store.SetBackchannelLogoutUrisAsync(application, [.. openIdApplicationDescriptor.BackchannelLogoutUris.Select(uri => uri.OriginalString)], cancellationToken);
            await Store.SetBackchannelLogoutSessionRequiredAsync(application, openIdApplicationDescriptor.BackchannelLogoutSessionRequired, cancellationToken);
            await Store.SetSubjectAsync(application, openIdApplicationDescriptor.Subject, cancellationToken);
        }
    }

    /// <summary>
    /// Obfuscates a client secret so it can be safely stored in a database.
    /// The client secret is hashed with the configured password hasher.
    /// </summary>
    /// <param name="secret">The secret associated with the application.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns>The hashed client secret.</returns>
    protected override ValueTask<string?> ObfuscateClientSecretAsync(string secret, CancellationToken cancellationToken = default)
        => new(PasswordHasher.HashPassword(default!, secret));

    /// <summary>
    /// Validates a client secret against the hashed client secret stored for the application.
    /// </summary>
    /// <param name="secret">The secret associated with the application.</param>
    /// <param name="comparand">The secret we should compare against.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to abort the asynchronous operation, if necessary.</param>
    /// <returns><c>true</c> if the secret matches the hashed secret, <c>false</c> otherwise.</returns>
    protected override ValueTask<bool> ValidateClientSecretAsync(string secret, string comparand, CancellationToken cancellationToken = default)
        => new(PasswordHasher.VerifyHashedPassword(default!, comparand, secret) != PasswordVerificationResult.Failed);

    /// <inheritdoc/>
    ValueTask<bool> IOpenIdApplicationManager.GetBackchannelLogoutSessionRequiredAsync(object application, CancellationToken cancellationToken)
        => GetBackchannelLogoutSessionRequiredAsync((TApplication)application, cancellationToken);

    /// <inheritdoc/>
    ValueTask<ImmutableArray<string>> IOpenIdApplicationManager.GetBackchannelLogoutUrisAsync(object application, CancellationToken cancellationToken)
        => GetBackchannelLogoutUrisAsync((TApplication)application, cancellationToken);

    /// <inheritdoc/>
    IAsyncEnumerable<object> IOpenIdApplicationManager.FindBySubjectAsync(string subject, CancellationToken cancellationToken)
        => FindBySubjectAsync(subject, cancellationToken);
    /// <inheritdoc/>
    ValueTask<string?> IOpenIdApplicationManager.GetSubjectAsync(object application, CancellationToken cancellationToken)
        => GetSubjectAsync((TApplication)application, cancellationToken);
}
