/*
 * Areas an invoice search can cover, implicitly numbered 0 to 7; Ueberall is 0 and therefore the
 * type's default value.
 */
using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

public enum RechnungSucheBereich
{
    [Description("Überall")]
    Ueberall,

    [Description("Nummer")]
    Nummer,

    [Description("Kunde")]
    Kunde,

    [Description("Positionen")]
    Positionen,

    [Description("Einleitungstext")]
    Einleitungstext,

    [Description("Schlusstext")]
    Schlusstext,

    [Description("Bemerkung")]
    Bemerkung,

    [Description("Titel")]
    Titel
}
