/*
 * Enums for scheduled automations: repeat interval, run outcome and the kind of document produced.
 * Each member carries a Description attribute with German display text, spelling out the umlauts
 * the identifiers avoid.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels;

public enum AutomatisierungIntervall
{
    [Description("Täglich")] Taeglich = 0,
    [Description("Wöchentlich")] Woechentlich = 1,
    [Description("Monatlich")] Monatlich = 2,
    [Description("Quartalsweise")] Quartalsweise = 3,
    [Description("Jährlich")] Jaehrlich = 4
}

public enum AutomatisierungLaufStatus
{
    [Description("Erledigt")] Erledigt = 0,
    [Description("Übersprungen")] Uebersprungen = 1
}

public enum AutomatisierungTyp
{
    [Description("Rechnung")] Rechnung = 0,
    [Description("Angebot")] Angebot = 1,
    [Description("Lieferantenbestellung")] EinkaufBestellung = 2
}
