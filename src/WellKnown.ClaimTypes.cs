/*
 * Claim type names; "sid" is the standard OpenID Connect session id claim.
 */
namespace Dalrazo.OpenId;

public static partial class ConstantesOpenId
{
    public static class ClaimTypes
    {
        public const string Application = "application";

        public const string SessionId = "sid";

        public const string OriginSessionId = "osid";
    }
}
