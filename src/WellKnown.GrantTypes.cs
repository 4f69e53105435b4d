/*
 * Holds one custom grant type, outside the standard OAuth 2.0 set.
 */
namespace Dalrazo.OpenId;

public static partial class ConstantesOpenId
{
    public static class GrantTypes
    {
        public const string PersonatedClientCredentials = "personated_client_credentials";
    }
}
