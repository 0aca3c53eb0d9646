namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Ein Lieferant mit <em>allem</em>, was man über ihn kennen soll — Adresse, Mindestbestellwert,
/// offene Bestellungen und Artikel.
/// </summary>
public sealed record EinkaufLieferantDetail
{
    /// <summary>Id des Lieferanten.</summary>
    public required int Id { get; init; }

    /// <summary>Firmenname des Lieferanten.</summary>
    public string Name { get; init; } = "";

    /// <summary>Lieferantennummer.</summary>
    public string? LieferantenNr { get; init; }

    /// <summary>Kontakt-E-Mail.</summary>
    public string? Email { get; init; }

    /// <summary>Telefonnummer.</summary>
    public string? Telefon { get; init; }

    /// <summary>Ansprechpartner beim Lieferanten.</summary>
    public string? Ansprechpartner { get; init; }

    /// <summary>Website.</summary>
    public string? Website { get; init; }

    /// <summary>Ort.</summary>
    public string? Ort { get; init; }

    /// <summary>Konditionen in freier Form — „30 Tage netto", „2% Skonto bei Vorkasse".</summary>
    public string? Konditionen { get; init; }

    /// <summary>Mindestbestellwert in Euro, falls einer gilt.</summary>
    public decimal? Mindestbestellwert { get; init; }

    /// <summary>Portofrei ab diesem Bestellwert.</summary>
    public decimal? VersandkostenfreiAb { get; init; }

    /// <summary>Freie Bewertung.</summary>
    public string? Bewertung { get; init; }

    /// <summary>Nicht abgeschlossene Bestellungen.</summary>
    public required IReadOnlyList<EinkaufListeEintrag> OffeneBestellungen { get; init; }

    /// <summary>Die vom Lieferanten geführten Artikel.</summary>
    public IReadOnlyList<EinkaufLieferantArtikelKi> Artikel { get; init; } = Array.Empty<EinkaufLieferantArtikelKi>();
}

/// <summary>
/// Ein Artikel des Lieferanten mit seinem Einkaufspreis.
/// </summary>
public sealed record EinkaufLieferantArtikelKi
{
    /// <summary>Eigene Artikelnummer.</summary>
    public string? ArtikelNr { get; init; }

    /// <summary>Nummer des Lieferanten.</summary>
    public string? LieferantenArtikelNr { get; init; }

    /// <summary>Bezeichnung.</summary>
    public string Bezeichnung { get; init; } = "";

    /// <summary>Einkaufspreis netto.</summary>
    public decimal? EkNetto { get; init; }
}
