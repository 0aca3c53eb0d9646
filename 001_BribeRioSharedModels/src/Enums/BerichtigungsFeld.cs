using System.ComponentModel;

namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Welches rechtlich relevante Feld eines Ausgangsbelegs berichtigt wird.
///   - 0 ("nicht gesetzt"): keine Feldzuordnung für die Berichtigung.
///   - Andere Werte: das betroffene Feld wird als berichtigt ausgewiesen.
/// </summary>
public enum BerichtigungsFeld
{
    /// <summary>
    /// Zero means no field is assigned to the correction.
    /// </summary>
    [Description("Nicht gesetzt")]
    NichtGesetzt = 0,

    [Description("Rechnungsadresse")]
    Rechnungsadresse = 1,

    [Description("Lieferadresse")]
    Lieferadresse = 2,

    [Description("Kundenname")]
    KundenName = 3,

    [Description("USt-IdNr.")]
    UstIdNr = 4,

    [Description("Leistungsdatum")]
    Leistungsdatum = 5,

    [Description("Bestellnummer")]
    Bestellnummer = 6,

    [Description("Externe Referenz")]
    ExterneReferenz = 7,

    [Description("Zahlungsbedingungen")]
    Zahlungsbedingungen = 8,

    /// <summary>
    /// Sonstiges sits at 99 so that specific fields can be appended after 8.
    /// </summary>
    [Description("Sonstige Angabe")]
    Sonstiges = 99
}
