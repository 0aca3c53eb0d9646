namespace BribeRio.SharedModels.Enums;

/// <summary>
/// Inhaltliche Korrektur der zugrunde liegenden Pflege-Funktion. Das steuerliche
/// Merkmal wird separat über <see cref="Korrekturgrund"/> und das A2-Steuerschema
/// abgeleitet; die UI bietet keine manuelle §14-Auswahl an.
/// </summary>
public enum Korrekturtyp
{
    /// <summary>Die gesamte bisher vorhandene Leistung wird vollständig nicht erbracht.</summary>
    Vollstaendig,
    /// <summary>Ein Teil der zunächst leistungsfähigen Leistung entfällt nachträglich.</summary>
    Teilweise,
    /// <summary>Rückabwicklung bereits ausgeführter Leistung (Gutschrift-Fall).</summary>
    Retoure,
    /// <summary>Preis- bzw. Wertminderung ohne Rückabwicklung von Leistung (z. B. Gewährleistung).</summary>
    Preisnachlass,
    /// <summary>Korrektur der Umsatzsteuerbehandlung (Voraussetzung für Rechnungsberichtigung).</summary>
    Steuerkorrektur,
    /// <summary>Korrektur von Versandkosten.</summary>
    Versandkorrektur,
    /// <summary>
    /// No explicit numbers: Vollstaendig is 0 and the default, and every member's value is its
    /// position, so new ones go after Sonstige.
    /// </summary>
    Sonstige
}
