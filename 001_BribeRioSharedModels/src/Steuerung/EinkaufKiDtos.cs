using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>Eine Lieferanten-Position (Bestellung oder Artikel) kompakt für die KI.</summary>
public sealed record EinkaufPositionKi
{
    public int Id { get; init; }
    public string? ArtikelNr { get; init; }
    public string? LieferantenArtikelNr { get; init; }
    public string Bezeichnung { get; init; } = "";
    public decimal Bestellt { get; init; }
    /// <summary>
    /// Nullable, unlike Bestellt, so a missing confirmation stays distinct from a confirmed
    /// quantity of zero.
    /// </summary>
    public decimal? Bestaetigt { get; init; }
    public decimal Geliefert { get; init; }
    public decimal Storniert { get; init; }
    public decimal Offen { get; init; }
    public decimal? EkNetto { get; init; }
    public bool Lagerartikel { get; init; }
}

/// <summary>Ereignis im Verlauf einer Bestellung.</summary>
public sealed record EinkaufVerlaufKi
{
    public DateTime Zeit { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>Anfrage: Lieferanten suchen/auflisten.</summary>
public sealed record EinkaufLieferantenAuftrag
{
    /// <summary>Freitext, z.B. Lieferantenname.</summary>
    public string? Suche { get; init; }
    /// <summary>
    /// The defaults of 1 and 50 apply only when the sender leaves these fields out. Nothing here
    /// checks their range, so zero or negative values pass through unchanged.
    /// </summary>
    public int Seite { get; init; } = 1;
    public int Groesse { get; init; } = 50;
}

/// <summary>Antwort: Lieferanten-Zeilen mit der Gesamtzahl.</summary>
public sealed record EinkaufLieferantenAntwort
{
    /// <summary>
    /// Starts as an empty array, so a reply built without rows holds no null list.
    /// </summary>
    public IReadOnlyList<EinkaufLieferantKurz> Zeilen { get; init; } = Array.Empty<EinkaufLieferantKurz>();
    public int Gesamt { get; init; }
}

/// <summary>Kurzfassung eines Lieferanten für die Liste.</summary>
public sealed record EinkaufLieferantKurz
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string? LieferantenNr { get; init; }
    public string? Ort { get; init; }
    /// <summary>
    /// Null keeps "not counted" apart from zero open orders.
    /// </summary>
    public int? OffeneBestellungen { get; init; }
}

/// <summary>Anfrage: die Positionen eines einzelnen Lieferantenauftrags.</summary>
public sealed record EinkaufLieferantAuftrag
{
    public int Id { get; init; }
}
