/*
 * Builds the Sammelposten vintages from the fixed assets. Baue reads each asset and looks up the
 * lower bound, upper bound and dissolution years valid at its AfaBeginn. Assets inside the band
 * are collected per fiscal year, along with how many of them chose Sammelposten. In ascending year
 * order, a vintage is formed only when every in-band asset of that year chose Sammelposten; a
 * mixed year becomes a finding instead. Each vintage asset also becomes an AfaAnlagegut, and the
 * distinct source receipt ids are collected. Zaehle folds findings for rule problems into one
 * count per year and kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ein Sammelposten-Jahrgang (§ 6 Abs. 2a EStG): die Summe der Güter eines Wirtschaftsjahrs und die Zahl der
/// Jahre, über die sie aufgelöst wird.
/// </summary>
public sealed class SammelpostenJahrgang
{
    public int Wirtschaftsjahr { get; init; }
    /// <summary>
    /// Sum of the Bemessungsgrundlage of all assets in the vintage.
    /// </summary>
    public decimal Summe { get; init; }
    public int AnzahlGueter { get; init; }
    /// <summary>
    /// Taken from the rule value of the year's first in-band asset, truncated to an integer.
    /// </summary>
    public int AufloesungsJahre { get; init; }
    /// <summary>
    /// Defaults to January; consumers fall back to 1 for values outside 1 to 12.
    /// </summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;
}

public sealed class SammelpostenBefund
{
    public int Wirtschaftsjahr { get; init; }
    public int AnzahlGueter { get; init; }
    public SammelpostenBefundArt Art { get; init; }
}

public sealed class SammelpostenLage
{
    /// <summary>
    /// The empty defaults make a SammelpostenLage built without arguments a valid empty result.
    /// </summary>
    public IReadOnlyList<SammelpostenJahrgang> Jahrgaenge { get; init; } = Array.Empty<SammelpostenJahrgang>();

    // Die Güter der gebildeten Jahrgänge als Abschreibungsgegenstände.
    public IReadOnlyList<AfaAnlagegut> Deckungstraeger { get; init; } = Array.Empty<AfaAnlagegut>();

    // Die Quell-Belege der Deckungstraeger.
    public IReadOnlyList<int> QuellBelegIds { get; init; } = Array.Empty<int>();

    public IReadOnlyList<SammelpostenBefund> Befunde { get; init; } = Array.Empty<SammelpostenBefund>();
}

/// <summary>
/// Baut aus dem Anlagenbestand die Sammelposten-Jahrgänge, ihre Deckungstraeger und die Befunde.
/// </summary>
public static class SammelpostenBauer
{
    /// <summary>
    /// Assets with a disposal date are not skipped here; their disposal data is passed on to the
    /// Deckungstraeger.
    /// </summary>
    public static SammelpostenLage Baue(IEnumerable<Anlagegut> gueter, AfaRegelwerk? regelwerk, int wirtschaftsjahrBeginnMonat = 1)
    {
        // A start month outside 1 to 12 counts as January.
        int firstarten = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;
        List<SammelpostenBefund> befunde = new();
        List<SammelpostenJahrgang> jahrgaenge = new();
        List<AfaAnlagegut> deckungstraeger = new();
        List<int> quellenIds = new();

        // Null input returns an empty result and drops the lists created above.
        if (gueter is null)
        {
            return new SammelpostenLage();
        }

        Dictionary<int, JahrSammlung> jahre = new();
        foreach (Anlagegut gut in gueter)
        {
            // Assets with no positive basis are skipped without producing any finding.
            if (gut is null || gut.Bemessungsgrundlage <= 0m)
            {
                continue;
            }

            // Beginnt das Wirtschaftsjahr nicht im Januar, gehört ein Gut vor dem Beginnmonat zum Vorjahr.
            int jahr = gut.AfaBeginn.Month >= firstarten ? gut.AfaBeginn.Year : gut.AfaBeginn.Year - 1;
            // Rules are read at each asset's own AfaBeginn. With a July start, an asset beginning
            // on 2024-03-10 belongs to fiscal year 2023.
            decimal? untergrenze = regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-UNTERGRENZE", gut.AfaBeginn);
            decimal? obergrenze = regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-OBERGRENZE", gut.AfaBeginn);
            decimal? aufloesungsjahre = regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-JAHRE", gut.AfaBeginn);

            // A missing rule value or a non-positive number of years produces a finding only for
            // assets that chose Sammelposten; other assets pass silently.
            if (untergrenze is null || obergrenze is null || aufloesungsjahre is null || aufloesungsjahre.Value <= 0m)
            {
                if (gut.Methode == AfaMethode.Sammelposten)
                {
                    Zaehle(befunde, jahr, SammelpostenBefundArt.RegelNichtHinterlegt);
                }
                continue;
            }
            // The lower bound is exclusive and the upper bound inclusive. With bounds 250 and
            // 1000, a basis of 250 is out, while 250.01 and 1000 are in.
            if (gut.Bemessungsgrundlage <= untergrenze.Value || gut.Bemessungsgrundlage > obergrenze.Value)
            {
                if (gut.Methode == AfaMethode.Sammelposten)
                {
                    Zaehle(befunde, jahr, SammelpostenBefundArt.AusserhalbDesBandes);
                }
                continue;
            }

            // The first in-band asset of a year fixes the dissolution years; the cast truncates,
            // so 4.9 becomes 4.
            if (!jahre.TryGetValue(jahr, out JahrSammlung? sammlung))
            {
                sammlung = new JahrSammlung { Jahre = (int)aufloesungsjahre.Value };
                jahre[jahr] = sammlung;
            }
            // Every in-band asset is collected whether or not it chose Sammelposten; the choice is
            // tallied separately in Gewaehlt.
            sammlung.ImBand.Add(gut);
            if (gut.Methode == AfaMethode.Sammelposten)
            {
                sammlung.Gewaehlt++;
            }
        }

        // Years are processed in ascending order, so vintages and mixed-year findings come out
        // sorted by year.
        foreach (KeyValuePair<int, JahrSammlung> paar in jahre.OrderBy(p => p.Key))
        {
            int jahr = paar.Key;
            JahrSammlung sammlung = paar.Value;
            if (sammlung.Gewaehlt == 0)
            {
                // Gar nicht gewählt: kein Sammelposten in diesem Jahr.
                continue;
            }
            // Example: three in-band assets with two choices give a finding with AnzahlGueter 3,
            // and that year gets no vintage and no Deckungstraeger.
            if (sammlung.Gewaehlt != sammlung.ImBand.Count)
            {
                // Die Wahl gilt für alle Güter im Band eines Jahres; eine Mischung wird gemeldet.
                befunde.Add(new SammelpostenBefund { Wirtschaftsjahr = jahr, AnzahlGueter = sammlung.ImBand.Count, Art = SammelpostenBefundArt.JahreswahlWidersprochen });
                continue;
            }

            decimal summe = sammlung.ImBand.Sum(g => g.Bemessungsgrundlage);
            jahrgaenge.Add(new SammelpostenJahrgang
            {
                Wirtschaftsjahr = jahr,
                Summe = summe,
                AnzahlGueter = sammlung.ImBand.Count,
                AufloesungsJahre = sammlung.Jahre,
                WirtschaftsjahrBeginnMonat = firstarten
            });

            // Die Deckungstraeger: jedes Gut des Jahrgangs als Abschreibungsgegenstand.
            foreach (Anlagegut gut in sammlung.ImBand)
            {
                // The basis serves as both Bemessungsgrundlage and Anschaffungskosten; a missing
                // source receipt becomes 0.
                deckungstraeger.Add(new AfaAnlagegut
                {
                    Bezeichnung = gut.Bezeichnung ?? string.Empty,
                    Bemessungsgrundlage = gut.Bemessungsgrundlage,
                    Anschaffungskosten = gut.Bemessungsgrundlage,
                    Beginn = gut.AfaBeginn,
                    NutzungsdauerMonate = gut.NutzungsdauerMonate,
                    QuellBelegId = gut.QuellBelegId ?? 0,
                    WirtschaftsjahrBeginnMonat = firstarten,
                    Methode = AfaMethode.Sammelposten,
                    AbgangDatum = gut.AbgangDatum,
                    AbgangErloes = gut.AbgangErloes
                });
                // Only positive ids are collected, so the 0 placeholder never shows up in
                // QuellBelegIds.
                if (gut.QuellBelegId is > 0)
                {
                    quellenIds.Add(gut.QuellBelegId.Value);
                }
            }
        }

        // Distinct lists a receipt only once, even when it supplied several assets.
        return new SammelpostenLage { Jahrgaenge = jahrgaenge, Deckungstraeger = deckungstraeger, QuellBelegIds = quellenIds.Distinct().ToList(), Befunde = befunde };
    }

    /// <summary>
    /// Findings are init-only, so a repeat is counted by replacing the old entry with one whose
    /// count is one higher. The replacement moves to the end of the list.
    /// </summary>
    private static void Zaehle(List<SammelpostenBefund> befunde, int wirtschaftsjahr, SammelpostenBefundArt art)
    {
        SammelpostenBefund? bisher = befunde.FirstOrDefault(b => b.Wirtschaftsjahr == wirtschaftsjahr && b.Art == art);
        if (bisher is null)
        {
            befunde.Add(new SammelpostenBefund { Wirtschaftsjahr = wirtschaftsjahr, AnzahlGueter = 1, Art = art });
            return;
        }
        befunde.Remove(bisher);
        befunde.Add(new SammelpostenBefund { Wirtschaftsjahr = wirtschaftsjahr, AnzahlGueter = bisher.AnzahlGueter + 1, Art = art });
    }

    /// <summary>
    /// Working state for one fiscal year while Baue runs: the in-band assets, how many chose
    /// Sammelposten, and the dissolution years.
    /// </summary>
    private sealed class JahrSammlung
    {
        public List<Anlagegut> ImBand { get; } = new();
        public int Gewaehlt { get; set; }
        public int Jahre { get; set; }
    }
}
