/*
 * Read-only view of a sign-in session returned by the API. Every property is marked ReadOnly for
 * the Swagger schema, so clients see them as output only; SessionService fills it from the session
 * manager.
 */
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Models.Dtos
{
    public class Session
    {
        #region Propiedades

        /// <summary>
        /// Identificador primario del objeto
        /// </summary>
        [SwaggerSchema(ReadOnly = true)]
        public required string Id { get; set; }

        [SwaggerSchema(ReadOnly = true)]
        public required string Subject { get; set; }

        [SwaggerSchema(ReadOnly = true)]
        public required DateTimeOffset CreationDate { get; set; }

        /// <summary>
        /// Expiration and redemption dates are optional, and a session may have neither.
        /// </summary>
        [SwaggerSchema(ReadOnly = true)]
        public DateTimeOffset? ExpirationDate { get; set; }

        [SwaggerSchema(ReadOnly = true)]
        public DateTimeOffset? RedemptionDate { get; set; }

        [SwaggerSchema(ReadOnly = true)]
        public required Status Status { get; set; }

        [SwaggerSchema(ReadOnly = true)]
        public string? ProviderName { get; set; }

        [SwaggerSchema(ReadOnly = true)]
        public required string ApplicationId { get; set; }
        
        #endregion Propiedades
    }
}
