using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Rohquelle einer Forderung. Art erfasst den Nachweistyp. Datum ist fuer
/// Angebote, E-Mails, Bestellungen, Lieferscheine und Rechnungen das
/// massgebliche Belegdatum. Vorgelagerte Schritte ersetzen Art nicht.
/// </summary>
public sealed record ForderungsQuelle
{
    /// <summary>
    /// Wert aus der Menge QUELLE_ART (Tabelle 5).
    /// </summary>
    public string Art { get; init; } = "";

    /// <summary>
    /// Quellenkennung laut Tabelle 5 (QUELLE_POSITION_ID, DB_ROW, PDF_POS ...).
    /// </summary>
    public string? Id { get; init; }

    /// <summary>
    /// Inkl. Uhrzeit, falls vorhanden.
    /// </summary>
    public DateTime? Datum { get; init; }

    public string? Bezeichnung { get; init; }

    /// <summary>
    /// Wert aus der Menge QUELLE_STATUS (Tabelle 5).
    /// </summary>
    public string Status { get; init; } = "nicht_geprueft";

    public int? Seite { get; init; }

    public string? Hinweis { get; init; }

    /// <summary>
    /// A source counts as required only when this is set explicitly.
    /// </summary>
    public bool Erforderlich { get; init; } = false;
}

/// <summary>
/// Ein Befund, der die Pruefung trifft.
/// </summary>
public sealed record ForderungsBefund
{
    public string Code { get; init; } = "";

    /// <summary>
    /// A finding created without a severity carries "hinweis".
    /// </summary>
    public string Schwere { get; init; } = "hinweis";

    /// <summary>
    /// Kennzahlen als knappe Textform, z.B. "erwartet=5;geladen=3".
    /// </summary>
    public string? Werte { get; init; }

    public ForderungsQuelle? Quelle { get; init; }

    public string? Auszug { get; init; }
}

/// <summary>
/// Ein Anteil der Prioritaetsbewertung einer offenen Forderung.
/// </summary>
public sealed record ForderungsPrioritaetsteil(string Art, int Punkte, string? Wert = null);

/// <summary>
/// Zusammenfassung der vollstaendigen Forderungsanalyse.
/// </summary>
public sealed record ForderungsZusammenfassung
{
    /// <summary>
    /// These counts are independent values; nothing here keeps Geladen at or below Erwartet or
    /// makes the status counts add up.
    /// </summary>
    public int Erwartet { get; init; }

    public int Geladen { get; init; }

    public int Offen { get; init; }

    public int Ausgewertet { get; init; }

    public int Ungeklaert { get; init; }

    public int Ausgeschlossen { get; init; }

    public int Fehler { get; init; }

    /// <summary>
    /// This flag is stored as given and is not derived from Erwartet and Geladen, so callers must
    /// keep it consistent themselves.
    /// </summary>
    public bool KontrollzaehlungStimmt { get; init; }

    /// <summary>
    /// Nothing ties this flag to BestandLuecken, so a true value can sit beside a non-empty gap
    /// list.
    /// </summary>
    public bool BestandVollstaendigErfasst { get; init; }

    /// <summary>
    /// Starts as an empty list when not set.
    /// </summary>
    public IReadOnlyList<string> BestandLuecken { get; init; } = [];

    public bool QuellenVollstaendigGeprueft { get; init; }

    public int QuellenVollstaendig { get; init; }

    public int QuellenTeilweise { get; init; }

    public int QuellenNichtGeprueft { get; init; }

    public int Veraltet { get; init; }

    public int Datenluecken { get; init; }

    public IReadOnlyList<ForderungsGruppensumme> Gruppen { get; init; } = [];

    public IReadOnlyList<ForderungsAbstimmung> Abstimmung { get; init; } = [];

    public IReadOnlyList<ForderungsAusschlusssumme> Ausgeschlossene { get; init; } = [];

    public int Gegenbelege { get; init; }

    public int NeuSeitAnlage { get; init; }
}
