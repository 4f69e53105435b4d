/*
 * Maps each of the five statuses to its OpenIddict constant string.
 */
using System.Runtime.Serialization;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace Dalrazo.OpenId.Models;
/// <summary>
/// With no explicit values, Inactive is 0, so a default Status is Inactive; reordering the members
/// changes every numeric value.
/// </summary>
public enum Status
{
    [EnumMember(Value = Statuses.Inactive)]
    Inactive,

    [EnumMember(Value = Statuses.Redeemed)]
    Redeemed,

    [EnumMember(Value = Statuses.Rejected)]
    Rejected,

    [EnumMember(Value = Statuses.Revoked)]
    Revoked,

    [EnumMember(Value = Statuses.Valid)]
    Valid,
}
