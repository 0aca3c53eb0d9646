/*
 * Holds one receivables line as an immutable record: values are set only through init accessors,
 * so a changed copy needs a with-expression. Amounts, dates and dunning details are nullable where
 * they may be absent, while the payment count and the two stop flags default to zero and false.
 */
namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>Ein Eintrag im Forderungseinteilungsteil: offene Rechnung oder Mahnung.</summary>
public sealed record ForderungsEinteilungsteil
{
    public string BelegTyp { get; init; }

    public DateTime? Belegdatum { get; init; }

    public decimal? Brutto { get; init; }

    public decimal? Bezahlt { get; init; }

    public decimal? Korrektur { get; init; }

    public decimal? Skonto { get; init; }

    public decimal? GuthabenKunde { get; init; }

    public int Zahlungen { get; init; }

    public DateTime? LetzteZahlung { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an entry built without reasons yields an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<string> Gruende { get; init; } = Array.Empty<string>();

    public int? Mahnstufe { get; init; }

    public DateTime? LetzteMahnung { get; init; }

    public DateTime? LaufendeFrist { get; init; }

    public string? Vorbereitung { get; init; }

    public int? VorbereitungStufe { get; init; }

    public bool VorbereitungEinmalig { get; init; }

    /// <summary>Anzeigename der aktuellen MahnAktion (Feld "Stufe" im Einteilungsteil).</summary>
    public string? StufeBezeichnung { get; init; }

    public decimal? Mahngebuehr { get; init; }

    public decimal? Zinsen { get; init; }

    public int? FristTage { get; init; }

    public string? NaechsteAktionAb { get; init; }

    public bool MahnstoppKunde { get; init; }

    public bool MahnstoppRechnung { get; init; }

    // Verlinkte Belege (NR = Rechnungsnummer)

    public IReadOnlyList<ForderungsBelegverweis> Korrekturbelege { get; init; }
        = Array.Empty<ForderungsBelegverweis>();

    public IReadOnlyList<ForderungsBelegverweis> Mahnbelege { get; init; }
        = Array.Empty<ForderungsBelegverweis>();

    /// <summary>
    /// Like the two link lists above, this defaults to an empty array, so an entry with no linked
    /// documents can be enumerated directly.
    /// </summary>
    public IReadOnlyList<ForderungsBelegverweis> Vorgaenger { get; init; }
        = Array.Empty<ForderungsBelegverweis>();

    public int? ZahlungszielTage { get; init; }
}
