using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.OpenId.Models.Dtos
{
    /// <summary>
    /// An API shape for a client application. Id and ClientSecret are shown as read-only in the
    /// generated schema, so they are produced by the server and not accepted from clients.
    /// </summary>
    public class Application
    {
        /// <summary>
        /// Identificador
        /// </summary>
        [SwaggerSchema(ReadOnly = true)]
        public string? Id { get; set; }

        /// <summary>
        /// Type
        /// </summary>
        public required ApplicationType ApplicationType { get; set; }

        /// <summary>
        /// Client Id
        /// </summary>
        public required string? ClientId { get; set; }

        /// <summary>
        /// Client Secret
        /// </summary>
        [SwaggerSchema(ReadOnly = true)]
        public string? ClientSecret { get; set; }

        ///<summary>
        /// Client and server are able to maintain the confidentiality of their credentials (e.g., client implemented on a secure server with restricted access to the client credentials), or capable of secure client authentication using other means.
        /// </summary>
        public required ClientType ClientType { get; set; }

        ///<summary>
        /// Indicates if the client can specify its own ConsentType (grant_type=client_credentials tokens cannot be created when consent is required).
        /// Supported values: implicit, explicit, external and systematic.
        /// </summary>
        public required ConsentType ConsentType { get; set; }

        /// <summary>
        /// Display name
        /// </summary>
        public required string? DisplayName { get; set; }

        /// <summary>
        /// Display names
        /// </summary>
        public LocalizedString[]? DisplayNames { get; set; }

        ///<summary>
        /// Permissions assigned to client applications.
        /// </summary>
        public required string[] Permissions { get; set; }

        ///<summary>
        /// Image
        /// </summary>
        public string? Image { get; set; }

        ///<summary>
        /// Set of allowed URIs to redirect the user agent to after an authorization.
        /// </summary>
        public string[]? RedirectUris { get; set; }

        ///<summary>
        /// Set of allowed URIs to redirect the user agent to after a logout has been performed.
        /// </summary>
        public string[]? PostLogoutRedirectUris { get; set; }

        ///<summary>
        /// Set of URIs notified through the back-channel when a logout has been performed.
        /// </summary>
        public string[]? BackchannelLogoutUris { get; set; }

        ///<summary>
        /// Indicates if the client needs the end user session to be identified when receiving logout tokens.
        /// </summary>
        public bool? BackchannelLogoutSessionRequired { get; set; }
    }
}
