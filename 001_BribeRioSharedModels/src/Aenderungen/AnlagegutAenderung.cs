using System.Globalization;

namespace BribeRio.SharedModels.Aenderungen;

/// <summary>
/// Ermittelt, welche Spalten ein Anlagegut bei einer Aenderung tatsaechlich
/// veraendert, und liefert die Unterschiede je Feld als Alt -&gt; Neu-Darstellung.
///
/// <para>
/// Jeder Wert wird vor dem Vergleich in eine kulturunabhaengige Textform
/// gebracht und dann ordinal verglichen. Die Steuerdaten und die
/// Inventar-/Standort-Ordnung sind ab Migration <c>00000000000350</c>
/// vorhanden und als solche gekennzeichnet.
/// </para>
/// </summary>
public static class AnlagegutAenderung
{
    /// <summary>
    /// Die verglichenen Spalten eines Anlageguts mit Spaltenname, Feldname,
    /// Art des Werts und der Textform, in der sie verglichen werden.
    /// </summary>
    private static readonly Eintrag[] Liste =
    [
        new("bezeichnung", "Anlagegut.Bezeichnung", null, g => g.Bezeichnung ?? "", Text: true),
        new("beschreibung", "Anlagegut.Beschreibung", null, g => g.Beschreibung ?? "", Text: true),
        new("anschaffungsdatum", "Anlagegut.Anschaffungsdatum", "datum", g => Tag(g.Anschaffungsdatum)),
        new("inbetriebnahme_datum", "Anlagegut.InbetriebnahmeDatum", "datum", g => Tag(g.InbetriebnahmeDatum)),
        new("anschaffungskosten_netto", "Anlagegut.AnschaffungskostenNetto", "geld", g => Zahl(g.AnschaffungskostenNetto)),
        new("nicht_abziehbare_ust", "Anlagegut.NichtAbziehbareUst", "geld", g => Zahl(g.NichtAbziehbareUst)),
        new("bemessungsgrundlage", "Anlagegut.Bemessungsgrundlage", "geld", g => Zahl(g.Bemessungsgrundlage)),
        new("kategorie", "Anlagegut.Kategorie", null, g => g.Kategorie ?? "", Text: true),
        new("nutzungsdauer_monate", "Anlagegut.NutzungsdauerMonate", "zahl", g => g.NutzungsdauerMonate.ToString(CultureInfo.InvariantCulture)),
        new("methode", "Anlagegut.Methode", null, g => g.Methode.ToString()),
        new("afa_beginn", "Anlagegut.AfaBeginn", "datum", g => Tag(g.AfaBeginn)),
        new("betrieblicher_anteil", "Anlagegut.BetrieblicherAnteil", "prozent", g => Zahl(g.BetrieblicherAnteil)),
        new("abgang_datum", "Anlagegut.AbgangDatum", "datum", g => Tag(g.AbgangDatum)),
        new("abgang_erloes", "Anlagegut.AbgangErloes", "geld", g => Zahl(g.AbgangErloes)),
        new("quell_beleg_id", "Anlagegut.QuellBelegId", "zahl", g => g.QuellBelegId?.ToString(CultureInfo.InvariantCulture) ?? ""),
        new("regel_version", "Anlagegut.RegelVersion", null, g => g.RegelVersion ?? "", Text: true),
        new("anlage_steuerdaten_json", "Anlagegut.AnlageSteuerdatenJson", null, g => g.AnlageSteuerdatenJson ?? "", Text: true),
        // Migration 00000000000350: Inventar-/Standort-Ordnung und die drei steuerlich
        // maßgeblichen Spalten.
        new("inventarnummer", "Anlagegut.Inventarnummer", null, g => Anlagegut.Ordnungsangabe(g.Inventarnummer) ?? "", Text: true, Ab350: true),
        new("standort", "Anlagegut.Standort", null, g => Anlagegut.Ordnungsangabe(g.Standort) ?? "", Text: true, Ab350: true),
        new("afa_satz", "Anlagegut.AfaSatz", "prozent", g => Zahl(g.AfaSatz), Ab350: true),
        new("wechsel_linear_ab", "Anlagegut.WechselLinearAb", null, g => g.WechselLinearAb?.ToString(CultureInfo.InvariantCulture) ?? "", Ab350: true),
        new("abgang_art", "Anlagegut.AbgangArt", null, g => g.AbgangArt?.ToString() ?? "", Ab350: true),
    ];

    /// <summary>
    /// Die Spalten, die mit Migration 350 hinzugekommen sind: die
    /// Inventar-/Standort-Ordnung und die steuerlich massgeblichen Spalten.
    /// </summary>
    public static IReadOnlyList<string> SpaltenMigration350 { get; } =
        [.. Liste.Where(e => e.Ab350).Select(e => e.Spalte)];

    /// <summary>
    /// Die Spalten, die Freitext enthalten.
    /// </summary>
    public static IReadOnlyList<string> Textspalten { get; } =
        [.. Liste.Where(e => e.Text).Select(e => e.Spalte)];

    /// <summary>Die verglichenen Felder mit ihrer Spalte.</summary>
    public static IReadOnlyList<(string Spalte, string Feld)> Felder { get; } =
        [.. Liste.Select(e => (e.Spalte, e.Feld))];

    /// <summary>
    /// Die Spaltennamen, die sich gegenueber dem zuletzt gelesenen Anlagegut
    /// geaendert haben.
    /// </summary>
    public static IReadOnlyList<string> GeaenderteSpalten(Anlagegut gelesen, Anlagegut geaendert)
    {
        // Both checks run before any comparison, so a null record throws rather than counting as a
        // change.
        ArgumentNullException.ThrowIfNull(gelesen);
        ArgumentNullException.ThrowIfNull(geaendert);

        // Compares the text forms, not the raw values, so 1.50 and 1.5 count as equal, as do null
        // and an empty string in text columns. The result keeps the order of the column list.
        return Liste
            .Where(e => !string.Equals(e.Wert(gelesen), e.Wert(geaendert), StringComparison.Ordinal))
            .Select(e => e.Spalte)
            .ToArray();
    }

    /// <summary>
    /// Die Aenderung je Feld als Alt -&gt; Neu-Darstellung.
    /// Die Reihenfolge folgt der Reihenfolge der verglichenen Felder.
    /// </summary>
    public static IReadOnlyList<AenderungsFeld> Unterschiede(Anlagegut gelesen, Anlagegut geaendert)
    {
        ArgumentNullException.ThrowIfNull(gelesen);
        ArgumentNullException.ThrowIfNull(geaendert);

        var ergebnis = new List<AenderungsFeld>();
        // One entry per changed column at most; an unchanged record gives an empty list.
        foreach (var e in Liste)
        {
            var vorher = e.Wert(gelesen);
            var nachher = e.Wert(geaendert);
            // Uses the same ordinal test as GeaenderteSpalten, so the listed fields match the
            // reported columns one to one.
            if (!string.Equals(vorher, nachher, StringComparison.Ordinal))
            {
                // The old and new values are the formatted text forms used for the comparison, so
                // the change log shows exactly what was compared; Art stays null for text and
                // choice columns.
                ergebnis.Add(new AenderungsFeld(e.Feld, vorher, nachher, e.Art));
            }
        }

        return ergebnis;
    }

    /// <param name="Art">
    /// Art des Werts: <c>datum</c>, <c>geld</c>,
    /// <c>prozent</c>, <c>zahl</c> oder leer fuer Text und Auswahlwerte.
    /// </param>
    /// <param name="Text">
    /// Die Spalte ist Freitext (Bezeichnung, Beschreibung, Kategorie,
    /// Regel-Version, Steuerdaten-JSON, Inventarnummer, Standort).
    /// </param>
    private sealed record Eintrag(
        string Spalte,
        string Feld,
        string? Art,
        Func<Anlagegut, string> Wert,
        bool Text = false,
        bool Ab350 = false);

    // Dezimaler Punkt, Invariant-Kultur, ohne nachlaufende Nullen.
    private static string Zahl(decimal wert) =>
        wert.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes an empty string while zero becomes "0", so a change from null to 0 is reported.
    /// A value like 1.50 becomes "1.5"; digits past the twelfth decimal place are rounded away and
    /// cannot show up as a change.
    /// </summary>
    private static string Zahl(decimal? wert) =>
        wert is { } w ? Zahl(w) : "";

    /// <summary>
    /// Only the calendar day counts; two times on the same day compare equal, so a change of time
    /// of day alone is never reported.
    /// </summary>
    private static string Tag(DateTime wert) =>
        wert.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing date becomes an empty string and so differs from every set date.
    /// </summary>
    private static string Tag(DateTime? wert) =>
        wert is { } w ? Tag(w) : "";
}
