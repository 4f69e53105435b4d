using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using OpenIddict.EntityFrameworkCore;
using Dalrazo.OpenId.Abstractions.Stores;
using Dalrazo.OpenId.EntityFrameworkCore.Models;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dalrazo.OpenId.EntityFrameworkCore.Stores
{
    /// <summary>
    /// Provides methods allowing to manage the applications stored in a database using Entity Framework Core.
    /// </summary>
    public class OpenIdEntityFrameworkCoreApplicationStore

        : OpenIdEntityFrameworkCoreApplicationStore<OpenIdEntityFrameworkCoreApplication, OpenIdEntityFrameworkCoreAuthorization, OpenIdEntityFrameworkCoreSession, OpenIdEntityFrameworkCoreToken, string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenIdEntityFrameworkCoreApplicationStore"/> class.
        /// </summary>
        public OpenIdEntityFrameworkCoreApplicationStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options)
        {
        }
    }

    /// <summary>
    /// Provides methods allowing to manage the applications stored in a database using Entity Framework Core.
    /// </summary>
    /// <typeparam name="TKey">The type used for the primary key.</typeparam>
    public class OpenIdEntityFrameworkCoreApplicationStore<TKey> :

        OpenIdEntityFrameworkCoreApplicationStore<OpenIdEntityFrameworkCoreApplication<TKey>, OpenIdEntityFrameworkCoreAuthorization<TKey>, OpenIdEntityFrameworkCoreSession<TKey>, OpenIdEntityFrameworkCoreToken<TKey>, TKey> 

        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenIdEntityFrameworkCoreApplicationStore{TKey}"/> class.
        /// </summary>
        public OpenIdEntityFrameworkCoreApplicationStore(IMemoryCache cache, IOpenIddictEntityFrameworkCoreContext context, IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options)
        {
        }
    }

    /// <summary>
    /// Provides methods allowing to manage the applications stored in a database using Entity Framework Core.
    /// </summary>
    /// <typeparam name="TApplication">The type used for the application entity.</typeparam>
    /// <typeparam name="TAuthorization">The type used for the authorization entity.</typeparam>
    /// <typeparam name="TSession">The type used for the session entity.</typeparam>
    /// <typeparam name="TToken">The type used for the token entity.</typeparam>
    /// <typeparam name="TKey">The type used for the primary key.</typeparam>
    public class OpenIdEntityFrameworkCoreApplicationStore<TApplication, TAuthorization, TSession, TToken, TKey> :

        OpenIddictEntityFrameworkCoreApplicationStore<TApplication, TAuthorization, TToken, TKey>,
        IOpenIdApplicationStore<TApplication>
        where TApplication : OpenIdEntityFrameworkCoreApplication<TKey, TAuthorization, TSession, TToken>
        where TAuthorization : OpenIdEntityFrameworkCoreAuthorization<TKey, TApplication, TSession, TToken>
        where TSession : OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
        where TToken : OpenIdEntityFrameworkCoreToken<TKey, TApplication, TAuthorization, TSession>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenIdEntityFrameworkCoreApplicationStore{TApplication, TAuthorization, TSession, TToken, TKey}"/> class.
        /// </summary>
        public OpenIdEntityFrameworkCoreApplicationStore(
            IMemoryCache cache,
            IOpenIddictEntityFrameworkCoreContext context,
            IOptionsMonitor<OpenIddictEntityFrameworkCoreOptions> options)
            : base(cache, context, options)
        {
        }


        /// <summary>
        /// Reads the stored flag directly; nothing is parsed or cached.
        /// </summary>
        public ValueTask<bool> GetBackchannelLogoutSessionRequiredAsync(TApplication application, CancellationToken cancellationToken = default)
        {
            return new(application.BackchannelLogoutSessionRequired);
        }

        public ValueTask<ImmutableArray<string>> GetBackchannelLogoutUrisAsync(TApplication application, CancellationToken cancellationToken = default)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // Null or empty storage means no URIs and returns an empty array, so the JSON parser
            // never sees an empty string.
            if (string.IsNullOrEmpty(application.BackchannelLogoutUris))
            {
                return new(ImmutableArray<string>.Empty);
            }

            // The key embeds the serialized JSON itself, so applications with identical URI lists
            // share one entry. A changed list produces a new key, so a stale list is never
            // returned; the old entry just expires.
            var key = string.Concat("5b1ab8ac-17f1-44c8-a3e8-996535ff7007", "\x1e", application.BackchannelLogoutUris);

            return new(Cache.GetOrCreate(key, entry =>
            {
                // The sliding one-minute expiry drops entries that go unread for a minute, which
                // bounds how long unused lists stay in memory.
                entry.SetPriority(CacheItemPriority.High)
                     .SetSlidingExpiration(TimeSpan.FromMinutes(1));

                // Expects a JSON array of strings. Any other root value throws from
                // GetArrayLength, and non-string items throw from GetString.
                using var document = JsonDocument.Parse(application.BackchannelLogoutUris);
                // Capacity is the full array length. Items dropped below only leave spare
                // capacity, and ToImmutable copies exactly the items that were added.
                var builder = ImmutableArray.CreateBuilder<string>(document.RootElement.GetArrayLength());

                foreach (var element in document.RootElement.EnumerateArray())
                {
                    var value = element.GetString();
                    // Null and empty entries are skipped, so the result may be shorter than the
                    // stored array.
                    if (!string.IsNullOrEmpty(value))
                    {
                        builder.Add(value);
                    }
                }

                return builder.ToImmutable();
            }));
        }

        /// <summary>
        /// Sets the value on the entity only; it is persisted when the entity is later updated.
        /// </summary>
        public ValueTask SetBackchannelLogoutSessionRequiredAsync(TApplication application, bool sessionRequired, CancellationToken cancellationToken = default)
        {
            application.BackchannelLogoutSessionRequired = sessionRequired;

            return default;
        }

        public ValueTask SetBackchannelLogoutUrisAsync(TApplication application, ImmutableArray<string> uris, CancellationToken cancellationToken = default)
        {
            if (application is null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            // A default or empty array clears the column to null, which the getter then reads back
            // as an empty list.
            if (uris.IsDefaultOrEmpty)
            {
                application.BackchannelLogoutUris = null;

                return default;
            }

            using var stream = new MemoryStream();
            // Relaxed escaping keeps characters such as '&' and '+' unescaped, so the stored text
            // stays readable. The output is still valid JSON that JsonDocument parses back to the
            // same strings.
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                Indented = false
            });

            writer.WriteStartArray();

            foreach (var uri in uris)
            {
                writer.WriteStringValue(uri);
            }

            writer.WriteEndArray();
            // Flush must run before ToArray, or the buffered bytes would not yet be in the stream
            // and the stored string would be truncated.
            writer.Flush();

            application.BackchannelLogoutUris = Encoding.UTF8.GetString(stream.ToArray());

            return default;
        }

    }
}
