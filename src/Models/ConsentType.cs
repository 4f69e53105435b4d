/*
 * Maps each of the four consent types to its OpenIddict constant string, which serializers
 * honoring EnumMemberAttribute use in place of the member name.
 */
using System.Runtime.Serialization;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Models;
public enum ConsentType
{
    [EnumMember(Value = ConsentTypes.Explicit)]
    Explicit,

    [EnumMember(Value = ConsentTypes.External)]
    External,

    [EnumMember(Value = ConsentTypes.Implicit)]
    Implicit,

    [EnumMember(Value = ConsentTypes.Systematic)]
    Systematic
}
