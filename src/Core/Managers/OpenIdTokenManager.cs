/*
 * Extends the OpenIddict token manager so tokens can carry and be found by a session identifier.
 * Session lookups go to the cache or straight to the store, depending on the entity caching
 * option. Unless additional filtering is disabled, each result is then checked against the store's
 * session value. The two PopulateAsync overrides copy the session identifier between a token and a
 * session-aware descriptor, running after the base copy.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Core;
using Dalrazo.OpenId.Abstractions.Cache;
using Dalrazo.OpenId.Abstractions.Descriptors;
using Dalrazo.OpenId.Abstractions.Managers;
using Dalrazo.OpenId.Abstractions.Stores;

namespace Dalrazo.OpenId.Core.Managers;

public class OpenIdTokenManager<TToken>(
	IOpenIdTokenCache<TToken> cache,
	ILogger<OpenIdTokenManager<TToken>> logger,
	IOptionsMonitor<OpenIddictCoreOptions> options,
	IOpenIdTokenStore<TToken> store
) : OpenIddictTokenManager<TToken>(cache, logger, options, store), IOpenIdTokenManager
	where TToken : class
{
	protected IOpenIdTokenStore<TToken> Store { get; } = store;
	/// <summary>
	/// Narrows the base cache to the session-aware cache interface so its session lookup can be
	/// called.
	/// </summary>
	protected new IOpenIdTokenCache<TToken> Cache => (IOpenIdTokenCache<TToken>)base.Cache;

	public virtual IAsyncEnumerable<TToken> FindBySessionIdAsync(string identifier, CancellationToken cancellationToken = default)
	{
		// Null or empty identifiers throw when the method is called, not when enumeration starts,
		// because the outer method is not itself an iterator.
		if (string.IsNullOrEmpty(identifier))
		{
			throw new ArgumentException(Resources.ID0195, nameof(identifier));
		}

		var tokens = Options.CurrentValue.DisableEntityCaching ? Store.FindBySessionIdAsync(identifier, cancellationToken) : Cache.FindBySessionIdAsync(identifier, cancellationToken);

		// With filtering disabled, the source sequence is returned as is, with no session check.
		if (Options.CurrentValue.DisableAdditionalFiltering)
		{
			return tokens;
		}

		return Core(cancellationToken);

		async IAsyncEnumerable<TToken> Core([EnumeratorCancellation] CancellationToken cancellationToken)
		{
			// The source enumerator is created without a token, so the caller's token reaches only
			// the per-token session lookups.
			var enumerator = tokens.GetAsyncEnumerator(default);

			try
			{
				while (await enumerator.MoveNextAsync())
				{
					var current = enumerator.Current;

					// Ensure the session identifiers match.
					if (!string.Equals(await Store.GetSessionIdAsync(current, cancellationToken), identifier, StringComparison.Ordinal))
					{
						continue;
					}

					yield return current;
				}
			}

			finally
			{
				if (enumerator != null)
				{
					await enumerator.DisposeAsync();
				}
			}
		}
	}

	public ValueTask<string?> GetSessionIdAsync(TToken token, CancellationToken cancellationToken = default)
	{
		if (token is null)
		{
			throw new ArgumentNullException(nameof(token));
		}

		return Store.GetSessionIdAsync(token, cancellationToken);
	}

	public override async ValueTask PopulateAsync(TToken token,
		OpenIddictTokenDescriptor descriptor,
		CancellationToken cancellationToken = default
	)
	{
		await base.PopulateAsync(token, descriptor, cancellationToken);

		// Plain descriptors leave the token's session value unchanged.
		if (descriptor is OpenIdTokenDescriptor sd)
		{
			await Store.SetSessionIdAsync(token, sd.SessionId, cancellationToken);
		}
	}

	public override async ValueTask PopulateAsync(OpenIddictTokenDescriptor descriptor,
		TToken token,
		CancellationToken cancellationToken = default
	)
	{
		await base.PopulateAsync(descriptor, token, cancellationToken);

		if (descriptor is OpenIdTokenDescriptor sd)
		{
			sd.SessionId = await Store.GetSessionIdAsync(token, cancellationToken);
		}
	}

	#region IOpenIdTokenManager

	IAsyncEnumerable<object> IOpenIdTokenManager.FindBySessionIdAsync(string identifier, CancellationToken cancellationToken) => FindBySessionIdAsync(identifier, cancellationToken);

	/// <summary>
	/// A token that is not a TToken throws InvalidCastException here.
	/// </summary>
	ValueTask<string?> IOpenIdTokenManager.GetSessionIdAsync(object token, CancellationToken cancellationToken) => GetSessionIdAsync((TToken)token, cancellationToken);

	#endregion
}
