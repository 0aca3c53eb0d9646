/*
 * Three lower-case access-kind codes for device registration; as consts, their values are compiled
 * into every caller.
 */
using System.ComponentModel.DataAnnotations;

namespace BribeRio.SharedModels.Licensing.Dtos;

public static class DeviceRegisterZugang
{
    public const string Eigentuemer = "eigentuemer";
    public const string Firma = "firma";
    public const string Schattenkonto = "schattenkonto";
}
