using OpenIddict.Abstractions;

namespace Dalrazo.OpenId.Modelos.Dominio;

/// <summary>
/// Constants of the OpenId model, with the values OpenIddict writes for the same fields.
/// </summary>
public static class OpenIdConstants
{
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
