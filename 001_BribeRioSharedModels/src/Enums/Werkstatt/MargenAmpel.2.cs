/*
 * Traffic-light margin rating: Gruen 0, Gelb 1, Rot 2.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums.Werkstatt;

public enum MargenAmpel
{
    [Description("Grün")]    Gruen  = 0,
    [Description("Gelb")]    Gelb   = 1,
    [Description("Rot")]     Rot    = 2
}
