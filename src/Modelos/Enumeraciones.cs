/*
 * Enumerations shared by the models, each member tagged with EnumMember so that serializers which
 * honour that attribute read and write it as the given lowercase string.
 */
using System.Runtime.Serialization;
namespace Dalrazo.OpenId.Modelos;

/// <summary>
/// Without a serializer that uses EnumMember, the members keep their default integer values in
/// declaration order, starting at zero.
/// </summary>
public enum ApplicationType
{
    [EnumMember(Value = "native")]
    Native,
    [EnumMember(Value = "web")]
    Web
};

public enum ClientType
{
    [EnumMember(Value = "confidential")]
    Confidential,
    [EnumMember(Value = "public")]
    Public
};

public enum ConsentType
{
    [EnumMember(Value = "explicit")]
    Explicit,
    [EnumMember(Value = "external")]
    External,
    [EnumMember(Value = "implicit")]
    Implicit,
    [EnumMember(Value = "systematic")]
    Systematic
};

/// <summary>
/// Status names are ordered alphabetically, so their default integer values follow that order, with
/// Inactive as zero.
/// </summary>
public enum Status
{
    [EnumMember(Value = "inactive")]
    Inactive,
    [EnumMember(Value = "redeemed")]
    Redeemed,
    [EnumMember(Value = "rejected")]
    Rejected,
    [EnumMember(Value = "revoked")]
    Revoked,
    [EnumMember(Value = "valid")]
    Valid
};
