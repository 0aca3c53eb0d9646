/*
 * Decides per fiscal year whether fixed assets form a pooled item (Sammelposten) and spreads a
 * formed pool evenly over its years. Baue filters the assets and derives each one's fiscal year
 * from AfaBeginn and the start month. It reads the lower bound, upper bound and year count from
 * the rulebook at that AfaBeginn, then collects in-band assets per year while counting those that
 * chose the pool. A year becomes a SammelpostenJahrgang only when every in-band asset chose the
 * pool. Otherwise, or when rules are missing or the base lies outside the band, a finding is
 * recorded. SammelpostenRechner.Aufloesung then splits a Jahrgang's sum into yearly slices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// § 6 Abs. 2a EStG — Sammelposten je Wirtschaftsjahr.
///
/// Untergrenze, Obergrenze und Auflösungsjahre kommen aus dem Regelwerk zum AfA-Beginn des Gutes.
/// Güter, deren berechenbare Steuerdaten kein Betriebsvermögen ausweisen oder deren Steuerdaten
/// nicht berechenbar sind, bleiben außen vor. Ein Jahrgang wird nur gebildet, wenn alle Güter im
/// Band dieses Wirtschaftsjahres den Sammelposten gewählt haben; sonst wird die Jahreswahl als
/// widersprochen gemeldet.
/// </summary>
public static class SammelpostenBauer
{
    /// <summary>
    /// Ordnet die Güter den Wirtschaftsjahren zu, bildet den Sammelposten je Wirtschaftsjahr und
    /// hält die Befunde fest.
    /// </summary>
    public static SammelpostenLage Baue(IEnumerable<Anlagegut> gueter, AfaRegelwerk? regelwerk,
        int wirtschaftsjahrBeginnMonat = 1)
    {
        // A start month outside 1 to 12, such as 0 or 13, falls back to January.
        var beginn = wirtschaftsjahrBeginnMonat is < 1 or > 12 ? 1 : wirtschaftsjahrBeginnMonat;

        var befunde = new List<SammelpostenBefund>();
        var jahrgaenge = new List<SammelpostenJahrgang>();
        var deckung = new List<AfaAnlagegut>();
        var quellen = new List<int>();

        if (gueter is null)
        {
            // Returns a result whose lists are all empty. The lists created above are not used in
            // this case.
            return new SammelpostenLage();
        }

        var sammlungen = new Dictionary<int, JahrSammlung>();
        foreach (var gut in gueter)
        {
            // Assets with a disposal date are not skipped here. They can still join a pool and
            // pass their disposal data on to Deckungstraeger.
            if (gut is null || gut.Bemessungsgrundlage <= 0m)
            {
                continue;
            }

            if (gut.AnlageSteuerdatenJson is not null)
            {
                var steuerdaten = AnlageSteuerdatenRegeln.Parse(gut.AnlageSteuerdatenJson);
                // Tax data that cannot be evaluated or does not show business assets drops the
                // asset silently, with no finding. An asset without tax data counts as eligible.
                if (!steuerdaten.IstBerechenbar || !AnlageSteuerdatenRegeln.IstBetriebsvermoegen(steuerdaten.Daten!))
                {
                    continue;
                }
            }

            // With start month 7, an AfaBeginn in month 3 of year Y belongs to fiscal year Y-1,
            // and one in month 7 belongs to Y.
            var jahr = gut.AfaBeginn.Month >= beginn ? gut.AfaBeginn.Year : gut.AfaBeginn.Year - 1;
            // The rules are looked up at each asset's own AfaBeginn. Two assets in the same fiscal
            // year can therefore be checked against different bounds.
            decimal? untergrenze = regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-UNTERGRENZE", gut.AfaBeginn);
            decimal? obergrenze = regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-OBERGRENZE", gut.AfaBeginn);
            decimal? aufloesung = regelwerk?.WertZumStichtag("AFA-SAMMELPOSTEN-JAHRE", gut.AfaBeginn);

            // Only assets that chose the pool produce a finding here. Other assets with missing
            // rules are skipped without one.
            if (untergrenze is null || obergrenze is null || aufloesung is null || aufloesung.Value <= 0m)
            {
                if (gut.Methode == AfaMethode.Sammelposten)
                {
                    Zaehle(befunde, jahr, SammelpostenBefundArt.RegelNichtHinterlegt);
                }
                continue;
            }

            // The lower bound is exclusive and the upper bound inclusive. With bounds U and O, a
            // base of exactly U is outside the band and a base of exactly O is inside.
            if (!(gut.Bemessungsgrundlage > untergrenze.Value && gut.Bemessungsgrundlage <= obergrenze.Value))
            {
                if (gut.Methode == AfaMethode.Sammelposten)
                {
                    Zaehle(befunde, jahr, SammelpostenBefundArt.AusserhalbDesBandes);
                }
                continue;
            }

            if (!sammlungen.TryGetValue(jahr, out var sammlung))
            {
                // The year count comes from the first in-band asset of that fiscal year. The cast
                // truncates, so 4.9 would become 4.
                sammlung = new JahrSammlung { Jahre = (int)aufloesung.Value };
                sammlungen[jahr] = sammlung;
            }

            // Every in-band asset is collected, whatever its method. A non-choosing asset in the
            // band thereby blocks the whole year at the check below.
            sammlung.ImBand.Add(gut);
            if (gut.Methode == AfaMethode.Sammelposten)
            {
                sammlung.Gewaehlt++;
            }
        }

        // Years are processed in ascending order, so Jahrgaenge and Deckungstraeger come out
        // sorted by fiscal year.
        foreach (var eintrag in sammlungen.OrderBy(p => p.Key))
        {
            var wirtschaftsjahr = eintrag.Key;
            var sammlung = eintrag.Value;
            if (sammlung.Gewaehlt == 0)
            {
                continue;
            }

            // For example, three assets in band of which two chose the pool give one
            // JahreswahlWidersprochen finding with AnzahlGueter 3, and no Jahrgang is formed.
            if (sammlung.Gewaehlt != sammlung.ImBand.Count)
            {
                befunde.Add(new SammelpostenBefund
                {
                    Wirtschaftsjahr = wirtschaftsjahr,
                    AnzahlGueter = sammlung.ImBand.Count,
                    Art = SammelpostenBefundArt.JahreswahlWidersprochen
                });
                continue;
            }

            // Summe adds the bases of all in-band assets of the year, each of which chose the pool
            // at this point.
            jahrgaenge.Add(new SammelpostenJahrgang
            {
                Wirtschaftsjahr = wirtschaftsjahr,
                Summe = sammlung.ImBand.Sum(g => g.Bemessungsgrundlage),
                AnzahlGueter = sammlung.ImBand.Count,
                AufloesungsJahre = sammlung.Jahre,
                WirtschaftsjahrBeginnMonat = beginn
            });

            foreach (var gut in sammlung.ImBand)
            {
                // Each pooled asset is also emitted as its own AfaAnlagegut with method
                // Sammelposten. Anschaffungskosten is set to the base, and a missing QuellBelegId
                // becomes 0.
                deckung.Add(new AfaAnlagegut
                {
                    Bezeichnung = gut.Bezeichnung ?? string.Empty,
                    Bemessungsgrundlage = gut.Bemessungsgrundlage,
                    Anschaffungskosten = gut.Bemessungsgrundlage,
                    Beginn = gut.AfaBeginn,
                    NutzungsdauerMonate = gut.NutzungsdauerMonate,
                    QuellBelegId = gut.QuellBelegId.GetValueOrDefault(),
                    WirtschaftsjahrBeginnMonat = beginn,
                    Methode = AfaMethode.Sammelposten,
                    AbgangDatum = gut.AbgangDatum,
                    AbgangErloes = gut.AbgangErloes
                });
                // Only positive receipt ids are collected. Distinct later removes repeats when
                // several assets share one receipt.
                if (gut.QuellBelegId > 0)
                {
                    quellen.Add(gut.QuellBelegId.Value);
                }
            }
        }

        return new SammelpostenLage
        {
            Jahrgaenge = jahrgaenge,
            Deckungstraeger = deckung,
            QuellBelegIds = quellen.Distinct().ToList(),
            Befunde = befunde
        };
    }

    /// <summary>
    /// Per-year accumulator: in-band assets, how many of them chose the pool, and the year count
    /// taken from the first of them.
    /// </summary>
    private sealed class JahrSammlung
    {
        public int Gewaehlt { get; set; }

        public int Jahre { get; set; }

        public List<Anlagegut> ImBand { get; } = new();
    }

    /// <summary>
    /// Findings are init-only, so a count is raised by removing the old entry and adding a new one
    /// with count plus one. The updated entry therefore moves to the end of the list.
    /// </summary>
    private static void Zaehle(List<SammelpostenBefund> befunde, int wirtschaftsjahr, SammelpostenBefundArt art)
    {
        var vorhanden = befunde.FirstOrDefault(b => b.Wirtschaftsjahr == wirtschaftsjahr && b.Art == art);
        if (vorhanden is null)
        {
            befunde.Add(new SammelpostenBefund
            {
                Wirtschaftsjahr = wirtschaftsjahr,
                AnzahlGueter = 1,
                Art = art
            });
            return;
        }

        befunde.Remove(vorhanden);
        befunde.Add(new SammelpostenBefund
        {
            Wirtschaftsjahr = wirtschaftsjahr,
            AnzahlGueter = vorhanden.AnzahlGueter + 1,
            Art = art
        });
    }
}

/// <summary>Ein gebildeter Sammelposten eines Wirtschaftsjahres.</summary>
public sealed class SammelpostenJahrgang
{
    public int Wirtschaftsjahr { get; init; }

    public decimal Summe { get; init; }

    public int AnzahlGueter { get; init; }

    public int AufloesungsJahre { get; init; }

    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;
}

/// <summary>Ein Befund zu einem Wirtschaftsjahr des Sammelpostens.</summary>
public sealed class SammelpostenBefund
{
    public int Wirtschaftsjahr { get; init; }

    public int AnzahlGueter { get; init; }

    public SammelpostenBefundArt Art { get; init; }
}

/// <summary>Die Lage des Sammelpostens nach § 6 Abs. 2a EStG.</summary>
public sealed class SammelpostenLage
{
    /// <summary>Die gebildeten Jahrgänge.</summary>
    public IReadOnlyList<SammelpostenJahrgang> Jahrgaenge { get; init; } = Array.Empty<SammelpostenJahrgang>();

    /// <summary>Die Güter der gebildeten Jahrgänge als einzelne Träger.</summary>
    public IReadOnlyList<AfaAnlagegut> Deckungstraeger { get; init; } = Array.Empty<AfaAnlagegut>();

    /// <summary>
    /// The distinct positive receipt ids of all pooled assets, in first-seen order.
    /// </summary>
    public IReadOnlyList<int> QuellBelegIds { get; init; } = Array.Empty<int>();

    /// <summary>Die Befunde zu nicht gebildeten Jahrgängen und Gütern.</summary>
    public IReadOnlyList<SammelpostenBefund> Befunde { get; init; } = Array.Empty<SammelpostenBefund>();
}

/// <summary>Gleichmäßige Auflösung eines Sammelpostens über seine Auflösungsjahre.</summary>
public static class SammelpostenRechner
{
    public const string Grundlage = "§ 6 Abs. 2a EStG";

    /// <summary>
    /// Je Jahr der gerundete Anteil; das letzte Jahr nimmt den Rest auf.
    /// </summary>
    public static IReadOnlyList<AfaScheibe> Aufloesung(SammelpostenJahrgang? jahrgang)
    {
        // A null Jahrgang, a non-positive sum or a non-positive year count yields no slices.
        if (jahrgang is null || jahrgang.Summe <= 0m || jahrgang.AufloesungsJahre <= 0)
        {
            return Array.Empty<AfaScheibe>();
        }

        var jahre = jahrgang.AufloesungsJahre;
        var scheiben = new List<AfaScheibe>(jahre);
        var aufgeloest = 0m;
        for (var i = 0; i < jahre; i++)
        {
            // Every year but the last gets the rounded share; the last takes what remains. For
            // example, 1000.00 over 3 years gives 333.33, 333.33 and 333.34, leaving
            // RestbuchwertDanach at 666.67, 333.34 and 0.
            var betrag = i == jahre - 1
                ? jahrgang.Summe - aufgeloest
                : Math.Round(jahrgang.Summe / jahre, 2, MidpointRounding.AwayFromZero);
            aufgeloest += betrag;
            // Slice i belongs to the pool's fiscal year plus i. Monate is 0 because the share does
            // not depend on months held.
            scheiben.Add(new AfaScheibe
            {
                Wirtschaftsjahr = jahrgang.Wirtschaftsjahr + i,
                Monate = 0,
                Betrag = betrag,
                RestbuchwertDanach = jahrgang.Summe - aufgeloest
            });
        }

        return scheiben;
    }
}
