using OpenIddict.EntityFrameworkCore.Models;
using Dalrazo.OpenId.Modelos.Dominio;

namespace Dalrazo.OpenId.OpenIddict.EntityFrameworkCore.Models
{
    /// <summary>
    /// String-keyed session; the constructor replaces the default Id with a new GUID string.
    /// </summary>
    public class OpenIdEntityFrameworkCoreSession :
        OpenIdEntityFrameworkCoreSession<string, 
            OpenIdEntityFrameworkCoreApplication,
            OpenIdEntityFrameworkCoreAuthorization,
            OpenIdEntityFrameworkCoreToken>
    {
        public OpenIdEntityFrameworkCoreSession()
        {
            Id = Guid.NewGuid().ToString();
        }
    }

    public class OpenIdEntityFrameworkCoreSession<TKey> :
        OpenIdEntityFrameworkCoreSession<TKey,
            OpenIdEntityFrameworkCoreApplication<TKey>,
            OpenIdEntityFrameworkCoreAuthorization<TKey>,
            OpenIdEntityFrameworkCoreToken<TKey>>
        where TKey : IEquatable<TKey>
    {

    }

    /// <summary>
    /// Not derived from any OpenIddict entity, so every column and key is declared here or in the
    /// session configuration.
    /// </summary>
    public class OpenIdEntityFrameworkCoreSession<TKey, TApplication, TAuthorization, TToken>
        where TApplication : class
        where TAuthorization : class
        where TToken : class
    {
        public virtual string? Subject { get; set; }

        /// <summary>
        /// Defaults to default, which is null for reference keys; only the string-keyed subclass
        /// assigns a value on construction.
        /// </summary>
        public virtual TKey Id { get; set; } = default!;

        /// <summary>
        /// Gets or sets the session_state associated with the session.
        /// </summary>
        public virtual string? ProviderSessionId { get; set; }

        /// <summary>
        /// Gets or sets the name of the external provider
        /// that the user used to sign in, if applicable.
        /// </summary>
        public virtual string? ProviderName { get; set; }

        /// <summary>
        /// Gets or sets a concurrency token, used to reject
        /// concurrent updates made to the same entry.
        /// </summary>
        public virtual string? ConcurrencyToken { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Gets or sets the geo location
        /// </summary>
        public virtual required GeoLocation GeoLocation { get; set; }
        /// <summary>
        /// Stored with no length limit in the session configuration, unlike the capped string
        /// columns.
        /// </summary>
        public virtual string? UserAgent { get; set; }

        /// <summary>
        /// Gets or sets the date de session was created.
        /// </summary>
        public virtual DateTime? CreationDate { get; set; }

        /// <summary>
        /// Gets or sets the date on which the session will expire.
        /// </summary>
        public virtual DateTime? ExpirationDate { get; set; }

        /// <summary>
        ///Gets or sets the date on which the session has been redeemed.
        /// </summary>
        public virtual DateTime? RedemptionDate { get; set; }

        /// <summary>
        /// Part of the composite index together with Subject, ProviderName and ProviderSessionId,
        /// so lookups that filter on Status first can use that index.
        /// </summary>
        public virtual string? Status { get; set; }

        /// <summary>
        /// Gets or sets the tokens associated with the current session.
        /// </summary>
        public virtual ICollection<TToken> Tokens { get; } = new HashSet<TToken>();

        /// <summary>
        /// Gets or sets the ad-hoc authorizations associated with the current session.
        /// </summary>
        public virtual ICollection<TAuthorization> Authorizations { get; } = new HashSet<TAuthorization>();

        /// <summary>
        /// Gets or sets the unique key of the application
        /// associated with the current session.
        /// </summary>
        public virtual TKey ApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the application associated with the current session.
        /// </summary>
        public virtual TApplication Application { get; set; }
    }
}
