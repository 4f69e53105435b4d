using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Dalrazo.OpenId.Modelos.Dominio
{
    /// <summary>
    /// Id and ConcurrencyToken get fresh values on construction. GeoLocation is required, so it
    /// must be supplied when the object is created. LastActivity is never null and defaults to the
    /// UTC time the instance was built, not the time it is saved. CreationDate, ExpirationDate and
    /// RedemptionDate have no default and stay null until set. Tokens and Authorizations are
    /// get-only sets that start empty, so they are never null and change only in place. The
    /// application, user and provider fields are all optional.
    /// </summary>
    public class Session<TUser> where TUser : User<TUser>
    {

        /// <summary>
        /// Gets the unique identifier associated with the session.
        /// </summary>
        public virtual string Id { get; set; } = ShortGuid.New();

        /// <summary>
        /// Gets or sets the concurrency token.
        /// </summary>
        public virtual string? ConcurrencyToken { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Gets o sets the user identifier associated with the current session.
        /// </summary>
        public virtual string? UserId { get; set; }

        /// <summary>
        /// Gets or sets the user associated with the current session.
        /// </summary>
        public virtual TUser? User { get; set; }

        /// <summary>
        /// Session token identifier created by the external identity provider.
        /// </summary>
        public virtual string? ProviderSessionId { get; set; }

        /// <summary>
        /// Name of the external identity provider.
        /// </summary>
        public virtual string? ProviderName { get; set; }

        /// <summary>
        /// Geolocation of the user when visiting the application service.
        /// </summary>
        public virtual required GeoLocation GeoLocation { get; set; }

        /// <summary>
        /// User agent.
        /// </summary>
        public virtual string? UserAgent { get; set; }

        /// <summary>
        /// Date time of the visit to the application service.
        /// </summary>
        public virtual DateTimeOffset? CreationDate { get; set; }

        /// <summary>
        /// Deadline date of the session in the application service.
        /// </summary>
        public virtual DateTimeOffset? ExpirationDate { get; set; }

        /// <summary>
        /// Finalization date of the session in the application service.
        /// </summary>
        public virtual DateTimeOffset? RedemptionDate { get; set; }

        /// <summary>
        /// Gets or sets the token status per session.
        /// </summary>
        public virtual Status Status { get; set; }

        /// <summary>
        /// Gets the collection of tokens used a given session.
        /// </summary>
        public virtual ICollection<Token<TUser>> Tokens { get; } = new HashSet<Token<TUser>>();

        /// <summary>
        /// Gets the collection of authorizations used a given session.
        /// </summary>
        public virtual ICollection<Authorization<TUser>> Authorizations { get; } = new HashSet<Authorization<TUser>>();

        /// <summary>
        /// Application id.
        /// </summary>
        public virtual string? ApplicationId { get; set; }

        /// <summary>
        /// Service client application
        /// </summary>
        public virtual Application<TUser>? Application { get; set; }

        /// <summary>
        /// Last request date made from an application service.
        /// </summary>
        public virtual DateTimeOffset LastActivity { get; set; } = DateTimeOffset.UtcNow;

    }
}
