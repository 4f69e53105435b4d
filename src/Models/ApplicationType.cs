/*
 * Maps each application type to its OpenIddict constant string.
 */
using System.Runtime.Serialization;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Models;
public enum ApplicationType
{
    /// <summary>
    /// Serializers that honor EnumMemberAttribute write this constant instead of the member name.
    /// </summary>
    [EnumMember(Value = ApplicationTypes.Native)]
    Native,

    [EnumMember(Value = ApplicationTypes.Web)]
    Web,
}
