/*
 * Adds back-channel logout settings to an Entity Framework Core application store built on
 * OpenIddict's store. Logout URIs are kept on the application entity as a single JSON array
 * string. The setter turns an immutable array into compact JSON, or null when there is nothing to
 * store. The getter parses that JSON back and caches the parsed array in memory, keyed by the JSON
 * text. The session-required flag is read and written directly on the entity, and neither setter
 * saves anything to the database.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dalrazo.OpenId.Abstractions.Stores;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores;

/// <summary>
/// Fixes the entity types to the default application, authorization, session and token models for a
/// chosen context and key type.
/// </summary>
public class OpenIdEntityFrameworkCoreApplicationStore<TContext, TKey>(
    IMemoryCache cache,
    TContext context,
    IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
    : OpenIdEntityFrameworkCoreApplicationStore<
        OpenIdEntityFrameworkCoreApplication<TKey>, OpenIdEntityFrameworkCoreAuthorization<TKey>,
        OpenIdEntityFrameworkCoreSession<TKey>, OpenIdEntityFrameworkCoreToken<TKey>, TContext, TKey>(cache, context,
        options)
    where TContext : DbContext
    where TKey : IEquatable<TKey>;

/// <summary>
/// Inherits the OpenIddict store's behaviour and adds the back-channel logout members that
/// IOpenIdApplicationStore requires.
/// </summary>
public class OpenIdEntityFrameworkCoreApplicationStore<TApplication, TAuthorization, TSession, TToken, TContext, TKey>
    : OpenIddictEntityFrameworkCoreApplicationStore<TApplication, TAuthorization, TToken, TContext, TKey>,
        IOpenIdApplicationStore<TApplication>
    where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
    where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
    where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
    where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
    where TContext : DbContext
    where TKey : IEquatable<TKey>
{
    /// <summary>
    /// The cache passed here is what the inherited Cache property returns, and the URI getter
    /// relies on it.
    /// </summary>
    public OpenIdEntityFrameworkCoreApplicationStore(
        IMemoryCache cache,
        TContext context,
        IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
        : base(cache, context, options)
    {
    }

    public ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(TApplication application,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(application.BackchannelLogoutSessionRequired);

    public ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(TApplication application,
        CancellationToken cancellationToken = default)
    {
        if (application is null)
        {
            throw new ArgumentNullException(nameof(application));
        }

        // A null or empty column means no URIs were set, which is exactly what the setter writes
        // for an empty array.
        if (string.IsNullOrEmpty(application.BackchannelLogoutUris))
        {
            return new ValueTask<ImmutableArray<string>>(ImmutableArray<string>.Empty);
        }

        // The key joins a fixed prefix, a separator character and the raw JSON, so applications
        // holding identical JSON share one cached array.
        var key = string.Concat("5b1ab8ac-17f1-44c8-a3e8-996535ff7007", "\x1e", application.BackchannelLogoutUris);

        return new ValueTask<ImmutableArray<string>>(Cache.GetOrCreate(key, entry =>
        {
            // A one-minute sliding window drops arrays for JSON text that is no longer read, for
            // example after the URIs change.
            entry.SetPriority(CacheItemPriority.High)
                .SetSlidingExpiration(TimeSpan.FromMinutes(1));

            using var document = JsonDocument.Parse(application.BackchannelLogoutUris);

            // The builder's capacity is the JSON array length, but null or empty elements are
            // skipped, so ["a","",null] yields just ["a"].
            var builder = ImmutableArray.CreateBuilder<string>(document.RootElement.GetArrayLength());
            foreach (var element in document.RootElement.EnumerateArray())
            {
                var value = element.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    builder.Add(value);
                }
            }

            return builder.ToImmutable();
        }));
    }

    public ValueTask SetBackchannelLogoutSessionRequiredAsync(TApplication application, bool sessionRequired,
        CancellationToken cancellationToken = default)
    {
        application.BackchannelLogoutSessionRequired = sessionRequired;
        return default;
    }

    public ValueTask SetBackchannelLogoutUrisAsync(TApplication application, ImmutableArray<string> uris,
        CancellationToken cancellationToken = default)
    {
        if (application is null)
        {
            throw new ArgumentNullException(nameof(application));
        }

        // Default and empty arrays both clear the column, so the getter later returns an empty
        // array rather than parsing "[]".
        if (uris.IsDefaultOrEmpty)
        {
            application.BackchannelLogoutUris = null;
            return default;
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
               {
                   Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                   Indented = false
               }))
        {
            writer.WriteStartArray();

            foreach (var uri in uris)
            {
                writer.WriteStringValue(uri);
            }

            writer.WriteEndArray();
            // Flushing moves the writer's buffered bytes into the stream, so that ToArray sees the
            // whole array.
            writer.Flush();
        }

        application.BackchannelLogoutUris = Encoding.UTF8.GetString(stream.ToArray());

        return default;
    }
}
