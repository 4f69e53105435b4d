/*
 * Extends the OpenIddict Entity Framework Core application store with back-channel logout
 * settings: a session-required flag and a list of logout URIs. The URI list is kept on the entity
 * as one compact JSON array string. The setter serializes an ImmutableArray into that string, and
 * the getter parses it back, caching the parsed array in the inherited memory cache under a key
 * built from the JSON text itself. The flag is read and written directly on the entity. Neither
 * setter touches the database context; both only change the entity in memory.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;


using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.OpenIddict.Abstractions.Stores;
using Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Stores
{
    /// <summary>
    /// Closes the generic store over the default entity types with string keys; the constructor
    /// only forwards its arguments.
    /// </summary>
    public class OpenIdEntityFrameworkCoreApplicationStore : OpenIdEntityFrameworkCoreApplicationStore<OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreSession, OpenIdEntityFrameworkCoreToken, string>
    {
        public OpenIdEntityFrameworkCoreApplicationStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options) 
            : base(cache, context, options)
        {
        }
    }

    /// <summary>
    /// Adds IOpenIdApplicationStore on top of the OpenIddict base store, with constraints that tie
    /// the application, authorization, session and token types to one key type.
    /// </summary>
    public class OpenIdEntityFrameworkCoreApplicationStore<TApplication, TAuthorization, TSession, TToken, TKey> : OpenIddictEntityFrameworkCoreApplicationStore<TApplication, TAuthorization, TToken, TKey>, Dalrazo.OpenId.OpenIddict.Abstractions.Stores.IOpenIdApplicationStore<TApplication>  
        where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
        where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
        where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
        where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Initializes a new instance of <see cref="OpenIdEntityFrameworkCoreApplicationStore{TApplication, TAuthorization, TSession, TToken, TKey}"/>.
        /// </summary>
        /// <param name="context">The database context.</param>
        /// <param name="options">The optional <see cref="OpenIddictEntityFrameworkCoreOptions"/>.</param>
        public OpenIdEntityFrameworkCoreApplicationStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options)
        {
        }


        #region IOpenIdApplicationStore

        public ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(TApplication application, CancellationToken cancellationToken = default)
        {
            return ValueTask.FromResult(application.BackchannelLogoutSessionRequired);
        }

        public ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(TApplication application, CancellationToken cancellationToken = default)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // A null or empty string means no URIs are set. The setter stores null for an empty
            // list, so this path returns an empty array without touching the cache.
            if (String.IsNullOrEmpty(application.BackchannelLogoutUris))
            {
                return new ValueTask<ImmutableArray<string>>(ImmutableArray<string>.Empty);
            }

            // The key is a fixed prefix, a record-separator character and then the raw JSON.
            // Applications with identical JSON text share one cached array, and any change to the
            // text produces a new key instead of a stale hit.
            var key = string.Concat("5b1ab8ac-17f1-44c8-a3e8-996535ff7007", "\u001E", application.BackchannelLogoutUris);

            return new ValueTask<ImmutableArray<string>>(this.Cache.GetOrCreate(key, entry => 
            {
                // With high priority and a one-minute sliding expiration, the entry stays while it
                // is read at least once a minute and is otherwise dropped.
                entry.SetPriority(CacheItemPriority.High).SetSlidingExpiration(TimeSpan.FromMinutes(1));

                using (JsonDocument document = JsonDocument.Parse(application.BackchannelLogoutUris))
                {
                    var builder = ImmutableArray.CreateBuilder<string>(document.RootElement.GetArrayLength());

                    foreach (var element in document.RootElement.EnumerateArray())
                    {
                        var value = element.GetString();
                        if (!String.IsNullOrEmpty(value))
                        {
                            builder.Add(value);
                        }
                    }

                    return builder.ToImmutable();
                }
            }));
        }
        public ValueTask SetBackchannelLogoutSessionRequiredAsync(TApplication application, bool sessionRequired, CancellationToken cancellationToken = default)
        {
            application.BackchannelLogoutSessionRequired = sessionRequired;
            return ValueTask.CompletedTask;
        }

        public ValueTask SetBackchannelLogoutUrisAsync(TApplication application, ImmutableArray<string> uris, CancellationToken cancellationToken = default)
        {
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // A default or empty array clears the property to null, which matches the getter's
            // empty check.
            if (uris.IsDefaultOrEmpty)
            {
                application.BackchannelLogoutUris = null;
                return default;
            }

            using var stream = new MemoryStream();
            // Relaxed escaping keeps characters such as & and + literal in the stored JSON instead
            // of writing Unicode escape sequences, and no indentation keeps the array on one line.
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
                // The writer buffers its output, so it must be flushed before the stream's bytes
                // are read; otherwise the stored string could be empty or incomplete.
                writer.Flush();

                // For example, URIs a and b become ["a","b"]. Each value is written as given, so a
                // null becomes a JSON null, which the getter later skips.
                application.BackchannelLogoutUris = (Encoding.UTF8.GetString(stream.ToArray()));
                return default;
            }
        }

        #endregion







    }
}
