using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Shared string keys, kept here so that writers and readers use identical literals. Statuses and
/// types take the values OpenIddict writes for the same fields.
/// </summary>
public static class OpenIdConstants
{
    /// <summary>
    /// These are property keys used to carry callback data.
    /// </summary>
    public static class Callbacks
    {
        /// <summary>
        /// Changing a key's text breaks any stored or in-flight value written under the old key.
        /// </summary>
        public const string State = "callback.state";
        public const string Scope = "callback.scope";
    }

    public static class Claims
    {
        /// <summary>
        /// Session identifier claim.
        /// </summary>
        public const string Sid = ConstantesOpenId.ClaimTypes.SessionId;
    }

    public static class TokenStatuses
    {
        public const string Inactive = OpenIddictConstants.Statuses.Inactive;

        public const string Valid = OpenIddictConstants.Statuses.Valid;
    }

    public static class AuthorizationStatuses
    {
        public const string Valid = OpenIddictConstants.Statuses.Valid;
    }

    public static class AuthorizationTypes
    {
        public const string AdHoc = OpenIddictConstants.AuthorizationTypes.AdHoc;
    }
}
