/*
 * Goods conditions with implicit values, from UngeoeffnetVerkaufbar (0) to RueckgabeAnLieferanten
 * (6).
 */
namespace BribeRio.SharedModels.Enums;

public enum WarenZustand
{
    UngeoeffnetVerkaufbar,
    GeoeffnetVerkaufbar,
    PruefungErforderlich,
    Beschaedigt,
    Reparaturbeduerftig,
    Ausschuss,
    RueckgabeAnLieferanten,
}
