/*
 * Maps each client type to its OpenIddict constant string.
 */
using System.Runtime.Serialization;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Models;
public enum ClientType
{
    /// <summary>
    /// Serializers honoring EnumMemberAttribute use this constant in place of the member name.
    /// </summary>
    [EnumMember(Value = ClientTypes.Confidential)]
    Confidential,

    [EnumMember(Value = ClientTypes.Public)]
    Public,
}
