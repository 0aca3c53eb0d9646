namespace BribeRio.SharedModels.Support;

/// <summary>
/// Eine Support-Anfrage mit Angaben zur anfragenden Person, zum Anliegen,
/// zur Reproduktion und optionalen Anhängen.
/// </summary>
public sealed class SupportAnfrageRequest
{
    /// <summary>
    /// Sachbereich bzw. Ticketkategorie (Support, Rechnung & Abrechnung,
    /// Technischer Fehler, Datenimport & Migration, <c>DATEV</c>-Export,
    /// Produktfrage, Sonstiges).
    /// </summary>
    public string Kategorie { get; set; } = string.Empty;

    /// <summary>
    /// Unternehmen der anfragenden Person.
    /// </summary>
    public string? Unternehmen { get; set; }

    /// <summary>
    /// Telefon für Rückfragen.
    /// </summary>
    public string? Telefon { get; set; }

    /// <summary>
    /// Vorname der anfragenden Person.
    /// </summary>
    public string Vorname { get; set; } = string.Empty;

    /// <summary>
    /// Nachname der anfragenden Person.
    /// </summary>
    public string Nachname { get; set; } = string.Empty;

    /// <summary>
    /// Name der anfragenden Person.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Antwortadresse der anfragenden Person.
    /// </summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Optionale Kundennummer.
    /// </summary>
    public string? Kundennummer { get; set; }

    /// <summary>
    /// Dringlichkeit der Anfrage.
    /// </summary>
    public string Dringlichkeit { get; set; } = string.Empty;

    /// <summary>
    /// Optionaler Tarifname.
    /// </summary>
    public string? Tarif { get; set; }

    /// <summary>
    /// Anliegen in einer Zeile (Ticketbetreff).
    /// </summary>
    public string Zusammenfassung { get; set; } = string.Empty;

    /// <summary>
    /// Installierte Produktversion.
    /// </summary>
    public string? Version { get; set; }

    /// <summary>
    /// Betroffenes Modul oder Bereich.
    /// </summary>
    public string? Modul { get; set; }

    /// <summary>
    /// Freie Beschreibung des Anliegens.
    /// </summary>
    public string Beschreibung { get; set; } = string.Empty;

    /// <summary>
    /// Wie der Fehler reproduzierbar ist.
    /// </summary>
    public string? ReproSchritte { get; set; }

    /// <summary>
    /// Was hätte passieren sollen.
    /// </summary>
    public string? ErwartetesVerhalten { get; set; }

    /// <summary>
    /// Was tatsächlich passiert.
    /// </summary>
    public string? TatsaechlichesVerhalten { get; set; }

    /// <summary>
    /// Wie viele Stellen, Kunden oder Nutzer betroffen sind.
    /// </summary>
    public string? AnzahlBetroffene { get; set; }

    /// <summary>
    /// Vorhandene Umgehung.
    /// </summary>
    public string? Workaround { get; set; }

    /// <summary>
    /// Honeypot-Feld für einfache Spamabwehr.
    /// </summary>
    public string? Website { get; set; }

    /// <summary>
    /// Optionale Anhänge.
    /// </summary>
    public System.Collections.Generic.List<FeedbackAttachment>? Anhaenge { get; set; }
}
