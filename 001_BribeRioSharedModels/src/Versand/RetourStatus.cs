/*
 * Return lifecycle states numbered in tens. LabelWirdErstellt (5) is declared last but lies
 * numerically between Erstellt and LabelErstellt.
 */
namespace BribeRio.SharedModels.Versand
{
    public enum RetourStatus
    {
        Erstellt = 0,
        LabelErstellt = 10,
        Versendet = 20,
        Eingegangen = 30,
        Abgeschlossen = 40,
        Storniert = 99,
        LabelWirdErstellt = 5,
    }
}
