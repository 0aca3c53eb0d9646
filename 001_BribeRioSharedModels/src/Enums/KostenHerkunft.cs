/*
 * Origin of a cost entry, with explicit values 0 to 3 and a German display text for each member.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum KostenHerkunft
{
    [Description("Manuell")]            Manuell = 0,
    [Description("Eingangsrechnung")]   Eingangsrechnung = 1,
    [Description("Verbrauchsbuchung")]  Verbrauchsbuchung = 2,
    [Description("Lager")]              Lager = 3,
}
