/*
 * Scores a pre-filtered list of product sales records and fills in their radar fields, then
 * returns aggregate key figures for the list. Bewerte runs in a fixed order. First each article
 * gets its selling rate, stock reach, margin, trend, hint flags and order proposal. Then ABC
 * classes are assigned across the whole list. Only after that are the radar category and the
 * urgency sort key set, because both read the ABC class and the order proposal. The records are
 * changed in place, and Kennzahlen sums the finished values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Reine Radar- und Margenregeln ohne Datenbank-, WPF- oder UI-Abhängigkeiten.
/// </summary>
public static class ProduktRadarRegeln
{
    public const int Wochen = 12;
    /// <summary>
    /// Reach thresholds are in days of stock at the current selling rate; a null reach, meaning
    /// unlimited, never passes the "is &lt;" checks that use them.
    /// </summary>
    public const int ReichweiteKritischTage = 14;
    public const int ReichweiteNachbestellTage = 30;
    public const int LadenhueterTageOhneVerkauf = 90;
    public const int UeberbestandTage = 365;
    public const int BedarfTage = 30;
    /// <summary>
    /// Minimum sales per day, about one unit every 20 days, for an article to count as selling in
    /// Status and for an order recommendation.
    /// </summary>
    public const decimal MinTempo = 0.05m;
    /// <summary>
    /// Cumulative revenue-share limits in percent; VergibAbc compares the share reached before each
    /// article against them.
    /// </summary>
    public const decimal AbcGrenzeA = 80m;
    public const decimal AbcGrenzeB = 95m;
    public const decimal TrendSchwelleProzent = 25m;
    public const decimal TrendMindestMenge = 5m;
    public const decimal EinzelauftragAnteil = 0.5m;
    public const decimal EinzelauftragMindestMenge = 5m;
    public const decimal MargeHochProzent = 35m;
    public const decimal MargeNiedrigProzent = 10m;

    /// <summary>
    /// Berechnet Radar-, Dringlichkeits- und Aggregatwerte für eine bereits gefilterte
    /// Artikelmenge.
    /// </summary>
    public static ProduktRadarKpiDto Bewerte(
        IList<ProduktVerkaufsAnalyseDto> artikel,
        int zeitraumTage,
        DateTime stichtag)
    {
        ArgumentNullException.ThrowIfNull(artikel);
        // Clamping to at least one day keeps the per-day division from failing; a zero or negative
        // period is treated as one day.
        int tage = Math.Max(1, zeitraumTage);

        foreach (var p in artikel)
        {
            BewerteEinzeln(p, tage, stichtag.Date);
        }

        // ABC needs the revenue of all articles, so it can only run after every article is scored
        // and before Status, which turns class A into TopSeller.
        VergibAbc(artikel);

        foreach (var p in artikel)
        {
            p.RadarKategorie = Status(p);
            if (p.RadarKategorie == ProduktRadarKategorie.Ausverkauft)
            {
                // Estimated lost revenue is one month of demand at the current price, e.g. 0.5 per
                // day * 30 * 12.00 = 180.00.
                p.UmsatzverlustGeschaetzt = Math.Round(p.VerkaufProTag * BedarfTage * Verkaufspreis(p), 2);
            }
            p.Dringlichkeit = Dringlichkeit(p);
        }

        return Kennzahlen(artikel);
    }

    /// <summary>Lager, Bestellung und Mindest-/Maximalbestand gelten nur hier.</summary>
    public static bool IstLagerrelevant(ProduktVerkaufsAnalyseDto p)
        => p.HatLagerfuehrung && !p.IstDienstleistung;

    private static void BewerteEinzeln(ProduktVerkaufsAnalyseDto p, int tage, DateTime stichtag)
    {
        bool lager = IstLagerrelevant(p);
        decimal menge = p.MengeImHauptzeitraum(tage);
        // Negative net quantities, such as returns outweighing sales, count as zero demand; e.g.
        // 60 units over 30 days gives 2 per day, 14 per week, 60 per month.
        decimal tempo = Math.Max(0m, menge) / tage;
        p.VerkaufProTag = tempo;
        p.VerkaufProWoche = tempo * 7m;
        p.VerkaufProMonat = tempo * 30m;

        decimal verfuegbar = p.VerfuegbarLager;
        decimal bestellt = Math.Max(0m, p.BestelltOffen);
        if (!lager)
        {
            p.ReichweiteTage = null;
            p.ReichweiteInklBestelltTage = null;
            p.LeerAm = null;
        }
        else if (tempo > 0m)
        {
            // Reach is rounded down to whole days, e.g. 25 available at 2 per day gives 12 days;
            // no or negative stock gives 0.
            p.ReichweiteTage = verfuegbar > 0m ? (int)Math.Floor(verfuegbar / tempo) : 0;
            decimal mitBestellt = verfuegbar + bestellt;
            p.ReichweiteInklBestelltTage = mitBestellt > 0m ? (int)Math.Floor(mitBestellt / tempo) : 0;
            // AddDays throws past DateTime.MaxValue, so a reach that would land beyond it leaves
            // LeerAm null instead.
            p.LeerAm = p.ReichweiteTage.Value <= (DateTime.MaxValue - stichtag).TotalDays
                ? stichtag.AddDays(p.ReichweiteTage.Value)
                : (DateTime?)null;
        }
        else
        {
            // With no sales the stock never runs out, so reach is null (unlimited) when something
            // is on hand and 0 when nothing is.
            p.ReichweiteTage = verfuegbar > 0m ? null : 0;
            p.ReichweiteInklBestelltTage = verfuegbar + bestellt > 0m ? null : 0;
            p.LeerAm = null;
        }

        // BewerteMarge must run before the stock value below, because it sets the
        // EkDurchschnittNetto read there.
        BewerteMarge(p);
        BewerteTrend(p, menge);

        // Share of the largest single document in the period's quantity, capped at 1; e.g. 6 of 10
        // units gives 0.6, which with at least 5 units flags Einzelauftrag.
        p.EinzelbelegAnteil = menge > 0m && p.GroessterBelegMenge > 0m
            ? Math.Min(1m, p.GroessterBelegMenge / menge)
            : null;
        if (menge >= EinzelauftragMindestMenge && p.EinzelbelegAnteil is >= EinzelauftragAnteil)
            p.Hinweise |= ProduktRadarHinweis.Einzelauftrag;

        decimal ek = p.EkDurchschnittNetto ?? 0m;
        p.Lagerwert = p.BestandLager > 0m && ek > 0m
            ? Math.Round(p.BestandLager * ek, 2)
            : 0m;

        if (lager)
        {
            if (p.Mindestbestand > 0m && verfuegbar < p.Mindestbestand)
                p.Hinweise |= ProduktRadarHinweis.UnterMindestbestand;
            if (p.BestandLager > 0m && p.LetzterVerkauf is null)
                p.Hinweise |= ProduktRadarHinweis.Totbestand;

            // Overstock compares available stock with the yearly rate, e.g. 730 available against
            // 365 sold per year is 730 days, more than 365.
            decimal tempoJahr = Math.Max(0m, p.Menge365) / UeberbestandTage;
            if (p.BestandLager > 0m && tempoJahr > 0m && verfuegbar / tempoJahr > UeberbestandTage)
                p.Hinweise |= ProduktRadarHinweis.Ueberbestand;
        }
        else if (!p.IstDienstleistung && p.HatStammdaten && menge > 0m)
        {
            // Flags articles that sell and have master data but no stock keeping, excluding
            // services.
            p.Hinweise |= ProduktRadarHinweis.OhneLager;
        }

        // The recommendation covers 30 days of demand minus available stock, rounded up, e.g. 2
        // per day and 25 available gives 35; it stays 0 if reach is unlimited.
        p.EmpfohleneBestellmenge = lager
            && tempo >= MinTempo
            && p.ReichweiteTage is < ReichweiteNachbestellTage
                ? Math.Max(0m, Math.Ceiling(tempo * ReichweiteNachbestellTage - verfuegbar))
                : 0m;
        if (lager)
        {
            // Stock figures are passed to NachbestellRegel as whole numbers through Ganz, which
            // floors and saturates at the int range.
            int ganzerBestand = Ganz(p.Mindestbestand);
            int ziel = NachbestellRegel.Zielbestand(
                ganzerBestand,
                Ganz(p.Maximalbestand),
                p.VerkaufProMonat);
            p.BestellVorschlag = NachbestellRegel.Menge(
                Ganz(verfuegbar),
                Ganz(bestellt),
                ganzerBestand,
                ziel,
                p.EmpfohleneBestellmenge);
        }
        else
        {
            p.BestellVorschlag = 0m;
        }
        // Order value uses the working purchase price from BewerteMarge and is 0 when either the
        // proposal or the price is missing.
        p.Bestellwert = p.BestellVorschlag > 0m && ek > 0m
            ? Math.Round(p.BestellVorschlag * ek, 2)
            : 0m;
    }

    private static void BewerteMarge(ProduktVerkaufsAnalyseDto p)
    {
        // The selling price falls back from the period average to the master price, and then to 0.
        decimal vk = p.DurchschnittspreisNetto > 0m
            ? p.DurchschnittspreisNetto
            : p.VkStammNetto ?? 0m;

        if (p.MargeNetto is not null && p.NettoMitEk != 0m)
        {
            // A margin from actual purchase amounts in the period is preferred and marked as not
            // estimated.
            p.MargeProzent = p.MargeNetto.Value / p.NettoMitEk * 100m;
            p.MargeEffektivProzent = p.MargeProzent;
            p.MargeGeschaetzt = false;
        }
        else if (p.EkStammNetto is > 0m && vk > 0m)
        {
            // Otherwise the margin is estimated from master purchase and selling prices, e.g.
            // selling 20 and buying 14 gives 30 percent, class Mittel.
            p.MargeEffektivProzent = (vk - p.EkStammNetto.Value) / vk * 100m;
            p.MargeGeschaetzt = true;
        }
        else
        {
            p.MargeEffektivProzent = null;
            p.MargeGeschaetzt = false;
        }

        // Im Auswertungszeitraum können EK-Beträge fehlen, während ein aktueller
        // Einstandspreis vorhanden ist. Daraus wird nur die Arbeitsgröße geschätzt.
        if (p.EkStammNetto is > 0m)
            p.EkDurchschnittNetto = p.EkStammNetto;
        else if (p.MargeProzent is not null && p.DurchschnittspreisNetto > 0m)
            p.EkDurchschnittNetto = Math.Max(0m, p.DurchschnittspreisNetto * (1m - p.MargeProzent.Value / 100m));
        else
            p.EkDurchschnittNetto = null;

        p.MargenKlasse = p.MargeEffektivProzent switch
        {
            null => MargenKlasse.Unbekannt,
            >= MargeHochProzent => MargenKlasse.Hoch,
            < MargeNiedrigProzent => MargenKlasse.Niedrig,
            _ => MargenKlasse.Mittel,
        };

        // Margin hints are only raised for articles with positive revenue; the first matching case
        // wins, so a negative margin never also counts as critical.
        if (p.UmsatzNetto <= 0m)
            return;
        if (p.MargeEffektivProzent is < 0m)
            p.Hinweise |= ProduktRadarHinweis.MargeNegativ;
        else if (p.MargeEffektivProzent is < MargeNiedrigProzent)
            p.Hinweise |= ProduktRadarHinweis.MargeKritisch;
        else if (p.MargeEffektivProzent is null && !p.IstDienstleistung)
            p.Hinweise |= ProduktRadarHinweis.OhneEk;
    }

    private static void BewerteTrend(ProduktVerkaufsAnalyseDto p, decimal menge)
    {
        decimal vorher = p.MengeVorzeitraum;
        // Trend percent needs a previous quantity; e.g. 10 before and 15 now gives +50 percent,
        // which is at least 25 and flags TrendSteigend.
        p.TrendProzent = vorher > 0m ? (menge - vorher) / vorher * 100m : null;
        // Below 5 units in both periods no trend or Neu hint is set, so tiny quantities do not
        // swing the result.
        if (Math.Max(menge, vorher) < TrendMindestMenge)
            return;
        if (vorher <= 0m)
        {
            if (menge > 0m)
                p.Hinweise |= ProduktRadarHinweis.Neu;
            return;
        }
        if (p.TrendProzent >= TrendSchwelleProzent)
            p.Hinweise |= ProduktRadarHinweis.TrendSteigend;
        else if (p.TrendProzent <= -TrendSchwelleProzent)
            p.Hinweise |= ProduktRadarHinweis.TrendFallend;
    }

    private static void VergibAbc(IList<ProduktVerkaufsAnalyseDto> artikel)
    {
        // Only positive revenues enter the total; articles with zero or negative revenue keep
        // class Keine and a 0 share.
        decimal summe = artikel.Where(p => p.UmsatzNetto > 0m).Sum(p => p.UmsatzNetto);
        foreach (var p in artikel)
        {
            p.Abc = AbcKlasse.Keine;
            p.UmsatzAnteilProzent = summe > 0m && p.UmsatzNetto > 0m
                ? p.UmsatzNetto / summe * 100m
                : 0m;
        }

        if (summe <= 0m)
            return;
        decimal kumuliert = 0m;
        // Sorting ties by article number, ignoring case, keeps the class boundaries the same
        // between runs.
        foreach (var p in artikel.Where(p => p.UmsatzNetto > 0m)
            .OrderByDescending(p => p.UmsatzNetto)
            .ThenBy(p => p.ArtikelNr, StringComparer.OrdinalIgnoreCase))
        {
            // The class uses the share reached before this article, so the article crossing 80
            // percent is still A; e.g. revenues 70, 20, 10 give A, A, B.
            decimal vorher = kumuliert / summe * 100m;
            p.Abc = vorher < AbcGrenzeA
                ? AbcKlasse.A
                : vorher < AbcGrenzeB
                    ? AbcKlasse.B
                    : AbcKlasse.C;
            kumuliert += p.UmsatzNetto;
        }
    }

    private static ProduktRadarKategorie Status(ProduktVerkaufsAnalyseDto p)
    {
        if (IstLagerrelevant(p))
        {
            bool verkauft = p.VerkaufProTag >= MinTempo;
            bool ladenhueter = p.TageSeitLetztemVerkauf >= LadenhueterTageOhneVerkauf;

            // The checks are ordered by precedence, and the first match decides the category;
            // articles without stock keeping only reach TopSeller or Normal.
            if (verkauft && p.VerfuegbarLager <= 0m)
                return ProduktRadarKategorie.Ausverkauft;
            if (verkauft && p.ReichweiteTage is < ReichweiteKritischTage)
                return ProduktRadarKategorie.BaldAusverkauft;
            // Reordering needs a positive proposal, and a slow seller falls to Ladenhueter unless
            // it is still selling.
            if ((verkauft && p.ReichweiteTage is < ReichweiteNachbestellTage
                    || p.Hat(ProduktRadarHinweis.UnterMindestbestand))
                && p.BestellVorschlag > 0m
                && (verkauft || !ladenhueter))
                return ProduktRadarKategorie.Nachbestellen;
            if (p.BestandLager > 0m && ladenhueter)
                return ProduktRadarKategorie.Ladenhueter;
        }

        return p.Abc == AbcKlasse.A
            ? ProduktRadarKategorie.TopSeller
            : ProduktRadarKategorie.Normal;
    }

    private static decimal Verkaufspreis(ProduktVerkaufsAnalyseDto p)
        => p.DurchschnittspreisNetto > 0m ? p.DurchschnittspreisNetto : p.VkStammNetto ?? 0m;

    private static double Dringlichkeit(ProduktVerkaufsAnalyseDto p)
    {
        // Fachliche Priorität ist immer primär.
        // Geld wird gemeinsam skaliert; extreme Datenwerte sind nach oben begrenzt.
        const double Prioritaetsband = 1_000_000_000_000d;
        // Each category owns a band of 1e12, and the money part is clamped below half a band, so a
        // higher category always sorts above a lower one.
        const double EmpfehlungBand = Prioritaetsband / 2d;
        int prioritaet;
        double skaliert;
        switch (p.RadarKategorie)
        {
            case ProduktRadarKategorie.Ausverkauft:
                prioritaet = 6;
                skaliert = (double)p.UmsatzverlustGeschaetzt;
                break;
            case ProduktRadarKategorie.BaldAusverkauft:
                prioritaet = 5;
                // Fewer days of reach dominate through the factor 1e8, and revenue only breaks
                // ties; e.g. reach 3 gives 11e8 plus revenue.
                skaliert = (ReichweiteKritischTage - (p.ReichweiteTage ?? 0)) * 100_000_000d
                    + (double)Math.Max(0m, p.UmsatzNetto);
                break;
            case ProduktRadarKategorie.Nachbestellen:
                prioritaet = 4;
                // A null reach is treated as 30 days, so only the order value ranks such articles.
                skaliert = (ReichweiteNachbestellTage - Math.Min(p.ReichweiteTage ?? ReichweiteNachbestellTage, ReichweiteNachbestellTage))
                    * 100_000_000d + (double)p.Bestellwert;
                break;
            case ProduktRadarKategorie.Ladenhueter:
                prioritaet = 3;
                skaliert = (double)p.Lagerwert;
                break;
            case ProduktRadarKategorie.TopSeller:
                prioritaet = 2;
                skaliert = (double)Math.Max(0m, p.UmsatzNetto);
                break;
            default:
                prioritaet = 1;
                skaliert = (double)Math.Max(0m, p.UmsatzNetto);
                break;
        }

        // Clamping keeps negative or extreme values inside the lower half of the category band.
        skaliert = Math.Clamp(skaliert, 0d, EmpfehlungBand - 1d);
        // Konkrete Handlung bleibt vor offener Bestellung; beides ordnet aber keine
        // Kategorie ober-/unterhalb der Standardkategorien dauerhaft ein.
        bool vorhandenerImpuls = prioritaet >= 5
            && p.BestelltOffen > 0m
            && p.BestellVorschlag <= 0m;
        // Urgent articles with open orders and no further proposal drop to the lower half of their
        // band, e.g. 6e12 + 180 instead of 6.5e12 + 180.
        return prioritaet * Prioritaetsband + (vorhandenerImpuls ? 0d : EmpfehlungBand) + skaliert;
    }

    private static ProduktRadarKpiDto Kennzahlen(IList<ProduktVerkaufsAnalyseDto> artikel)
    {
        // The total margin is revenue-weighted over articles with known margin, e.g. 100 at 20
        // percent and 300 at 40 percent gives 35 percent.
        var margeBasis = artikel.Where(p => p.UmsatzNetto > 0m && p.MargeEffektivProzent.HasValue).ToList();
        decimal margeUmsatz = margeBasis.Sum(p => p.UmsatzNetto);
        // Total revenue includes negative revenues, unlike the ABC total, so the top-seller share
        // can differ from the ABC shares.
        decimal umsatz = artikel.Sum(p => p.UmsatzNetto);
        decimal aUmsatz = artikel.Where(p => p.Abc == AbcKlasse.A).Sum(p => p.UmsatzNetto);

        return new ProduktRadarKpiDto
        {
            AnzahlArtikel = artikel.Count,
            AnzahlProdukteMitVerkauf = artikel.Count(p => p.VerkaufProTag > 0m),
            AnzahlAusverkauft = artikel.Count(p => p.RadarKategorie == ProduktRadarKategorie.Ausverkauft),
            EntgangenerUmsatz = artikel.Where(p => p.RadarKategorie == ProduktRadarKategorie.Ausverkauft)
                .Sum(p => p.UmsatzverlustGeschaetzt),
            AnzahlBaldAusverkauft = artikel.Count(p => p.RadarKategorie == ProduktRadarKategorie.BaldAusverkauft),
            AnzahlNachbestellen = artikel.Count(p => p.RadarKategorie == ProduktRadarKategorie.Nachbestellen),
            BestellwertNachbestellen = artikel
                .Where(p => p.RadarKategorie == ProduktRadarKategorie.Nachbestellen)
                .Sum(p => p.Bestellwert),
            BestellwertGesamt = artikel.Where(ImRadarImpulsFenster).Sum(p => p.Bestellwert),
            AnzahlMitBestellVorschlag = artikel.Count(p => ImRadarImpulsFenster(p) && p.BestellVorschlag > 0m),
            AnzahlTopSeller = artikel.Count(p => p.Abc == AbcKlasse.A),
            TopSellerUmsatzAnteil = umsatz > 0m ? aUmsatz / umsatz * 100m : 0m,
            AnzahlLadenhueter = artikel.Count(p => p.RadarKategorie == ProduktRadarKategorie.Ladenhueter),
            GebundenesKapital = artikel.Where(p => p.RadarKategorie == ProduktRadarKategorie.Ladenhueter)
                .Sum(p => p.Lagerwert),
            AnzahlHoheMarge = artikel.Count(p => p.UmsatzNetto > 0m && p.MargenKlasse == MargenKlasse.Hoch),
            AnzahlNiedrigeMarge = artikel.Count(p => p.UmsatzNetto > 0m && p.MargenKlasse == MargenKlasse.Niedrig),
            AnzahlMargeKritisch = artikel.Count(p => p.Hat(ProduktRadarHinweis.MargeKritisch)
                || p.Hat(ProduktRadarHinweis.MargeNegativ)),
            AnzahlOhneEk = artikel.Count(p => p.Hat(ProduktRadarHinweis.OhneEk)),
            AnzahlTrendSteigend = artikel.Count(p => p.Hat(ProduktRadarHinweis.TrendSteigend)),
            AnzahlTrendFallend = artikel.Count(p => p.Hat(ProduktRadarHinweis.TrendFallend)),
            GesamtUmsatzNetto = umsatz,
            GesamtUmsatzVorzeitraum = artikel.Sum(p => p.UmsatzVorzeitraum),
            GesamtMargeProzent = margeUmsatz > 0m
                ? margeBasis.Sum(p => p.UmsatzNetto * p.MargeEffektivProzent!.Value) / margeUmsatz
                : null,
            GesamtMargeGeschaetzt = margeBasis.Any(p => p.MargeGeschaetzt),
            GesamtLagerwert = artikel.Sum(p => p.Lagerwert),
        };
    }

    /// <summary>
    /// These three categories make up the window in which order values and proposals are counted in
    /// the totals.
    /// </summary>
    private static bool ImRadarImpulsFenster(ProduktVerkaufsAnalyseDto p)
        => p.RadarKategorie is ProduktRadarKategorie.BaldAusverkauft
            or ProduktRadarKategorie.Nachbestellen
            or ProduktRadarKategorie.Ausverkauft;

    private static int Ganz(decimal wert)
        => wert >= int.MaxValue ? int.MaxValue : wert <= int.MinValue ? int.MinValue : (int)Math.Floor(wert);
}
