/*
 * Warehouse user roles, implicitly numbered from 0 (Mitarbeiter) to 2 (Admin) in listed order.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum LagerRolle
{
    [Description("Lager-Mitarbeiter")]
    Mitarbeiter,

    [Description("Teamleiter")]
    Teamleiter,

    [Description("Administrator")]
    Admin
}
