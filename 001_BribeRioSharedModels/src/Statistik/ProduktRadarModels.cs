/*
 * Turns statistics base rows (sales document positions) into per-product sales figures for the
 * product radar and into drilldown series for a single product. ProduktRadarFilter derives every
 * date window from BisDatum and ZeitraumTage, and VonFenster spans all of them so that one load
 * through ToStatistikFilter covers every window. Analysiere drops unwanted rows, groups the rest
 * by product key into private Sammler accumulators, and maps each group to a
 * ProduktVerkaufsAnalyseDto sorted by quantity. Only the sales fields are filled there; stock, ABC
 * and hint fields keep their defaults. Detail picks one product's rows and builds weekly and
 * monthly series through BaueZeitreihen, plus top customers and latest sales.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Statistik;

/// <summary>Filter für den Produkte-Radar (Verkaufsanalyse pro Produkt).</summary>
public sealed class ProduktRadarFilter
{
    /// <summary>
    /// Analysiere skips every row whose FirmaId differs from this value.
    /// </summary>
    public int FirmaId { get; set; }

    /// <summary>
    /// Only the date part is used, and every window ends on this day inclusively.
    /// </summary>
    public DateTime BisDatum { get; set; } = System.DateTime.Today;

    /// <summary>Hauptzeitraum in Tagen: 7, 30, 90, 365 oder benutzerdefiniert.</summary>
    public int ZeitraumTage { get; set; } = 30;

    /// <summary>Proforma-Dokumente einbeziehen.</summary>
    public bool MitProforma { get; set; }

    public string? Suchbegriff { get; set; }
    public string? Kategorie { get; set; }

    /// <summary>Optionaler Filter auf eine Radar-Kategorie.</summary>
    public ProduktRadarKategorie? NurKategorie { get; set; }

    /// <summary>Nur Produkte mit mindestens einer Verkaufsposition im Hauptzeitraum.</summary>
    public bool NurMitVerkaufImZeitraum { get; set; }

    /// <summary>Beginn des Hauptzeitraums.</summary>
    public DateTime VonHauptzeitraum
    {
        get
        {
            var bis = BisDatum.Date;
            // A window of N days that includes BisDatum starts N-1 days earlier: with 30, this is
            // BisDatum minus 29 days. Zero or negative ZeitraumTage is treated as 1, so the window
            // is then only BisDatum.
            return bis.AddDays(-Math.Max(1, ZeitraumTage) + 1);
        }
    }

    /// <summary>
    /// Each fixed window counts BisDatum itself, hence the offsets 6, 29, 89 and 364.
    /// </summary>
    public DateTime Von7 => BisDatum.Date.AddDays(-6);
    public DateTime Von30 => BisDatum.Date.AddDays(-29);
    public DateTime Von90 => BisDatum.Date.AddDays(-89);
    public DateTime Von365 => BisDatum.Date.AddDays(-364);
    /// <summary>
    /// The previous period has the same length and ends the day before the main period. With 30
    /// days it runs from BisDatum minus 59 to BisDatum minus 30.
    /// </summary>
    public DateTime VonVorzeitraum => VonHauptzeitraum.AddDays(-Math.Max(1, ZeitraumTage));
    public DateTime BisVorzeitraum => VonHauptzeitraum.AddDays(-1);
    /// <summary>
    /// 84 days back, counting BisDatum, gives the 12 full weeks held in WochenMengen.
    /// </summary>
    public DateTime VonWochen => BisDatum.Date.AddDays(-83);

    /// <summary>Ältester benötigter Tag: deckt 365-Tage-Verkauf, Vorzeitraum und Wochen-Sparks ab.</summary>
    public DateTime VonFenster
    {
        get
        {
            // With the default 30 days Von365 is the earliest start. With ZeitraumTage 365 the
            // previous period starts 729 days back, so the window grows to cover it.
            var von = Von365;
            if (VonVorzeitraum < von) von = VonVorzeitraum;
            if (VonWochen < von) von = VonWochen;
            return von;
        }
    }

    /// <summary>Wandelt den Radar-Filter in einen Statistik-Filter für die Basiszeilen.</summary>
    public StatistikFilter ToStatistikFilter() => new(FirmaId)
    {
        VonDatum = VonFenster,
        BisDatum = BisDatum.Date,
        Kategorie = Kategorie
    };
}

/// <summary>Verkaufsanalyse eines Produkts.</summary>
public sealed class ProduktVerkaufsAnalyseDto
{
    public int ProduktId { get; set; }
    public string ArtikelNr { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public decimal Menge7 { get; set; }
    public decimal Menge30 { get; set; }
    public decimal Menge90 { get; set; }
    public decimal Menge365 { get; set; }
    public decimal MengeZeitraum { get; set; }
    /// <summary>
    /// Index 11 is the week ending on BisDatum and index 0 the oldest; Analysiere replaces this
    /// array with the accumulator's array.
    /// </summary>
    public decimal[] WochenMengen { get; set; } = new decimal[12];
    public decimal UmsatzNetto { get; set; }
    public decimal UmsatzBrutto { get; set; }
    /// <summary>
    /// Stays null when no row in the main period had a margin.
    /// </summary>
    public decimal? MargeNetto { get; set; }
    public decimal? MargeProzent { get; set; }
    public decimal DurchschnittspreisNetto { get; set; }
    public decimal VerkaufProTag { get; set; }
    public decimal VerkaufProWoche { get; set; }
    public decimal VerkaufProMonat { get; set; }
    public string KategorieSnapshot { get; set; } = "";
    public string Hersteller { get; set; } = "";
    public string KategoriePfad { get; set; } = "";
    public decimal VerfuegbarLager { get; set; }
    public decimal ReserviertLager { get; set; }
    public int? ReichweiteTage { get; set; }
    public DateTime? LetzterVerkauf { get; set; }
    /// <summary>
    /// Analysiere sets 9999 when the product has no row with positive quantity.
    /// </summary>
    public int TageSeitLetztemVerkauf { get; set; }
    public string HauptBildName { get; set; } = "";
    public bool IstAktiv { get; set; } = true;
    public bool IstDienstleistung { get; set; }
    public ProduktRadarKategorie RadarKategorie { get; set; }
    public decimal EmpfohleneBestellmenge { get; set; }
    public MargenKlasse MargenKlasse { get; set; }
    public decimal? EkDurchschnittNetto { get; set; }
    public decimal UmsatzverlustGeschaetzt { get; set; }
    public decimal MengeVorzeitraum { get; set; }
    public decimal UmsatzVorzeitraum { get; set; }
    public int AnzahlKunden { get; set; }
    public int AnzahlBelege { get; set; }
    public decimal GroessterBelegMenge { get; set; }
    public decimal NettoMitEk { get; set; }

    // Produktstamm
    public bool HatStammdaten { get; set; }
    public decimal? EkStammNetto { get; set; }
    public decimal? VkStammNetto { get; set; }

    // Lager
    public bool HatLagerfuehrung { get; set; }
    public decimal BestandLager { get; set; }
    public decimal BestelltOffen { get; set; }
    public decimal Mindestbestand { get; set; }
    public decimal Maximalbestand { get; set; }
    public int AnzahlLagerorte { get; set; }

    // Radar 2.0
    public AbcKlasse Abc { get; set; }
    public decimal UmsatzAnteilProzent { get; set; }
    public decimal? TrendProzent { get; set; }
    public int? ReichweiteInklBestelltTage { get; set; }
    public DateTime? LeerAm { get; set; }
    public decimal Lagerwert { get; set; }
    public decimal BestellVorschlag { get; set; }
    public decimal Bestellwert { get; set; }
    public decimal? MargeEffektivProzent { get; set; }
    public bool MargeGeschaetzt { get; set; }
    public decimal? EinzelbelegAnteil { get; set; }
    public ProduktRadarHinweis Hinweise { get; set; }
    public double Dringlichkeit { get; set; }

    /// <summary>
    /// Keine never matches, and for combined flags every bit of the argument must be set in
    /// Hinweise.
    /// </summary>
    public bool Hat(ProduktRadarHinweis hinweis) => hinweis != ProduktRadarHinweis.Keine && (Hinweise & hinweis) == hinweis;

    /// <summary>
    /// The fixed windows 7, 30, 90 and 365 return their own totals; any other length falls back to
    /// MengeZeitraum.
    /// </summary>
    public decimal MengeImHauptzeitraum(int tage) => tage switch { 7 => Menge7, 30 => Menge30, 90 => Menge90, 365 => Menge365, _ => MengeZeitraum };
}

public sealed class ProduktRadarErgebnisDto
{
    public List<ProduktVerkaufsAnalyseDto> Produkte { get; set; } = new();
    public ProduktRadarKpiDto Kpis { get; set; } = new();
}

public sealed class ProduktVerkaufsDetailDto
{
    public DateTime PeriodeStart { get; set; }
    public string PeriodeLabel { get; set; } = "";
    public decimal Menge { get; set; }
    public decimal UmsatzNetto { get; set; }
    public decimal DurchschnittspreisNetto { get; set; }
}

public static class ProduktRadarAggregation
{
    /// <summary>
    /// Sizes of the drilldown: week and month slots in the series and row limits for the two lists.
    /// </summary>
    public const int DetailWochen = 26;
    public const int DetailMonate = 24;
    public const int DetailTopKunden = 5;
    public const int DetailLetzteVerkaeufe = 8;

    /// <summary>Entwürfe sind noch nicht verbindlich.</summary>
    public static bool IstEntwurf(string? dokumentStatus)
        => string.Equals(dokumentStatus?.Trim(), "Entwurf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Pure Aggregation über die Statistik-Basiszeilen – in-memory testbar,
    /// kein Datenbankzugriff.</summary>
    public static List<ProduktVerkaufsAnalyseDto> Analysiere(IEnumerable<StatistikPositionZeile> alle, ProduktRadarFilter filter)
    {
        ArgumentNullException.ThrowIfNull(alle);
        ArgumentNullException.ThrowIfNull(filter);

        var bis = filter.BisDatum.Date;
        var von7 = filter.Von7;
        var von30 = filter.Von30;
        var von90 = filter.Von90;
        var von365 = filter.Von365;
        var vonHaupt = filter.VonHauptzeitraum;
        var vonVor = filter.VonVorzeitraum;
        var bisVor = filter.BisVorzeitraum;
        var vonWochen = filter.VonWochen;
        var vonFenster = filter.VonFenster;
        // A blank category or search term means no filter.
        var kategorie = string.IsNullOrWhiteSpace(filter.Kategorie) ? null : filter.Kategorie;
        var suche = string.IsNullOrWhiteSpace(filter.Suchbegriff) ? null : filter.Suchbegriff.Trim();

        // Keys are compared ordinally, so keys differing only in case form separate groups.
        var gruppen = new Dictionary<string, Sammler>(StringComparer.Ordinal);

        foreach (var z in alle)
        {
            if (z is null || z.FirmaId != filter.FirmaId) continue;
            var datum = z.Rechnungsdatum.Date;
            // Rows outside VonFenster up to BisDatum are dropped; every window used below lies
            // inside this range.
            if (datum > bis || datum < vonFenster) continue;
            if (!StatistikEffektivHelper.PasstProformaFilter(z, filter.MitProforma)) continue;
            if (IstEntwurf(z.DokumentStatus)) continue;
            if (!StatistikEffektivHelper.HatProduktBezug(z)) continue;
            // The category filter is an exact, case-insensitive match on the row's snapshot.
            if (kategorie is not null && !string.Equals(z.KategorieSnapshot, kategorie, StringComparison.OrdinalIgnoreCase)) continue;
            // The search matches a substring of the article number or the description, ignoring
            // case; a null snapshot counts as no match.
            if (suche is not null &&
                !(z.ArtikelNrSnapshot?.Contains(suche, StringComparison.OrdinalIgnoreCase) ?? false) &&
                !(z.BezeichnungSnapshot?.Contains(suche, StringComparison.OrdinalIgnoreCase) ?? false))
                continue;

            var schluessel = StatistikEffektivHelper.ProduktGruppenschluessel(z);
            // Rows without a group key are dropped.
            if (schluessel.Length == 0) continue;
            if (!gruppen.TryGetValue(schluessel, out var s))
                gruppen[schluessel] = s = new Sammler();

            var menge = StatistikEffektivHelper.EffektivMenge(z);
            var netto = StatistikEffektivHelper.EffektivNetto(z);
            var marge = StatistikEffektivHelper.EffektivMarge(z);

            // Keeps the display texts of the newest row, whatever order the rows arrive in.
            s.Merke(z, datum);
            // The group keeps the largest positive product id it has seen.
            if (z.ProduktId is > 0 && z.ProduktId.Value > s.ProduktId) s.ProduktId = z.ProduktId.Value;

            // The windows nest, so a row three days before BisDatum adds to all four totals.
            if (datum >= von7) s.Menge7 += menge;
            if (datum >= von30) s.Menge30 += menge;
            if (datum >= von90) s.Menge90 += menge;
            if (datum >= von365) s.Menge365 += menge;
            // Revenue, margin, customers and documents are counted only in the main period.
            if (datum >= vonHaupt)
            {
                s.MengeZeitraum += menge;
                s.UmsatzNetto += netto;
                s.UmsatzBrutto += StatistikEffektivHelper.EffektivBrutto(z);
                // NettoMitEk sums only the revenue of rows that have a margin, so MargeProzent
                // relates the margin to revenue with known cost.
                if (marge is not null)
                {
                    s.MargeSumme = (s.MargeSumme ?? 0m) + marge.Value;
                    s.NettoMitEk += netto;
                }
                if (z.KundeId is > 0) s.Kunden.Add(z.KundeId.Value);
                // Quantities are summed per document, which gives the document count and the
                // largest single document.
                s.JeBeleg[z.DokumentId] = (s.JeBeleg.GetValueOrDefault(z.DokumentId)) + menge;
            }
            // For the previous period only quantity and net revenue are kept, for comparison with
            // the main period.
            if (datum >= vonVor && datum <= bisVor)
            {
                s.MengeVor += menge;
                s.UmsatzVor += netto;
            }
            if (datum >= vonWochen)
            {
                // Days back divided by 7: BisDatum minus 6 gives week 0 and slot 11, BisDatum
                // minus 7 gives week 1 and slot 10. The window start, 83 days back, gives week 11,
                // so every row here lands in a slot.
                var wocheIndex = (bis - datum).Days / 7; // 0 = aktuelle Woche
                if (wocheIndex < 12) s.Wochen[11 - wocheIndex] += menge;
            }

            // Only positive quantities count as a sale, so returns and zero lines do not move the
            // last sale date.
            if (menge > 0m && (s.LetzterVerkauf is null || datum > s.LetzterVerkauf.Value))
                s.LetzterVerkauf = datum;
        }

        var ergebnis = new List<ProduktVerkaufsAnalyseDto>(gruppen.Count);
        foreach (var s in gruppen.Values)
        {
            if (filter.NurMitVerkaufImZeitraum && s.MengeZeitraum <= 0m) continue;
            ergebnis.Add(new ProduktVerkaufsAnalyseDto
            {
                ProduktId = s.ProduktId,
                ArtikelNr = s.ArtikelNr,
                Bezeichnung = s.Bezeichnung,
                KategorieSnapshot = s.Kategorie,
                Menge7 = s.Menge7,
                Menge30 = s.Menge30,
                Menge90 = s.Menge90,
                Menge365 = s.Menge365,
                MengeZeitraum = s.MengeZeitraum,
                UmsatzNetto = s.UmsatzNetto,
                UmsatzBrutto = s.UmsatzBrutto,
                MargeNetto = s.MargeSumme,
                NettoMitEk = s.NettoMitEk,
                MargeProzent = s.MargeSumme is not null && s.NettoMitEk != 0m ? s.MargeSumme.Value / s.NettoMitEk * 100m : null,
                DurchschnittspreisNetto = s.MengeZeitraum != 0m ? s.UmsatzNetto / s.MengeZeitraum : 0m,
                MengeVorzeitraum = s.MengeVor,
                UmsatzVorzeitraum = s.UmsatzVor,
                WochenMengen = s.Wochen,
                AnzahlKunden = s.Kunden.Count,
                AnzahlBelege = s.JeBeleg.Count,
                GroessterBelegMenge = s.JeBeleg.Count > 0 ? Math.Max(0m, s.JeBeleg.Values.Max()) : 0m,
                LetzterVerkauf = s.LetzterVerkauf,
                TageSeitLetztemVerkauf = s.LetzterVerkauf is { } letzter ? Math.Max(0, (bis - letzter).Days) : 9999
            });
        }

        // Largest quantity in the main period first; ties are ordered by article number, ignoring
        // case.
        return ergebnis
            .OrderByDescending(p => p.MengeZeitraum)
            .ThenBy(p => p.ArtikelNr, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Detaildaten für ein Produkt im Zeitfenster bis zum Stichtag – Wochen-/Monatsreihen,
    /// Top-Kunden und letzte Verkäufe für den Drilldown. Identifikation über <paramref name="produktId"/>
    /// oder die Artikelnummer.</summary>
    public static ProduktRadarDetailDto Detail(IEnumerable<StatistikPositionZeile> alle, int firmaId,
        int produktId, string? artikelNr, DateTime bis, int zeitraumTage)
    {
        ArgumentNullException.ThrowIfNull(alle);
        bis = bis.Date;
        // Same start as ProduktRadarFilter.VonHauptzeitraum, counting BisDatum as one of the days.
        var abHaupt = bis.AddDays(-Math.Max(1, zeitraumTage) + 1);
        var abDetail = DetailVon(bis);
        var nr = artikelNr?.Trim();

        // A row matches by product id when that id is positive, or by trimmed article number
        // ignoring case; either one suffices. Proforma, product key and category are not checked
        // here, and there is no lower date bound yet.
        var zeilen = alle
            .Where(z => z is not null && z.FirmaId == firmaId)
            .Where(z => z.Rechnungsdatum.Date <= bis)
            .Where(z => !IstEntwurf(z.DokumentStatus))
            .Where(z => (produktId > 0 && z.ProduktId == produktId)
                        || (!string.IsNullOrEmpty(nr) && string.Equals(z.ArtikelNrSnapshot?.Trim(), nr, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Sums per day from the detail start onward; these day totals feed both series.
        var tage = zeilen
            .Where(z => z.Rechnungsdatum.Date >= abDetail)
            .GroupBy(z => z.Rechnungsdatum.Date)
            .Select(g => (Datum: g.Key, Menge: g.Sum(StatistikEffektivHelper.EffektivMenge), UmsatzNetto: g.Sum(StatistikEffektivHelper.EffektivNetto)));

        var dto = new ProduktRadarDetailDto();
        BaueZeitreihen(dto, tage, bis);

        // Customers from the main period, ordered by quantity, then revenue, then id, at most
        // DetailTopKunden.
        dto.TopKunden = zeilen
            .Where(z => z.Rechnungsdatum.Date >= abHaupt && z.KundeId is > 0)
            .GroupBy(z => z.KundeId!.Value)
            .Select(g => new ProduktRadarKundeDto
            {
                KundeId = g.Key,
                Menge = g.Sum(StatistikEffektivHelper.EffektivMenge),
                UmsatzNetto = g.Sum(StatistikEffektivHelper.EffektivNetto),
                Belege = g.Select(z => z.DokumentId).Distinct().Count()
            })
            .OrderByDescending(k => k.Menge)
            .ThenByDescending(k => k.UmsatzNetto)
            .ThenBy(k => k.KundeId)
            .Take(DetailTopKunden)
            .ToList();

        // Latest sales come from all matching rows up to BisDatum, one entry per document. Date,
        // number, type and customer come from the document's newest row.
        dto.LetzteVerkaeufe = zeilen
            .GroupBy(z => z.DokumentId)
            .Select(g =>
            {
                var repraesentant = g.OrderByDescending(z => z.Rechnungsdatum).First();
                return new ProduktRadarVerkaufDto
                {
                    Datum = repraesentant.Rechnungsdatum.Date,
                    DokumentId = g.Key,
                    DokumentNr = repraesentant.DokumentNr,
                    DokumentArt = repraesentant.DokumentArt ?? "",
                    KundeId = repraesentant.KundeId,
                    Menge = g.Sum(StatistikEffektivHelper.EffektivMenge),
                    UmsatzNetto = g.Sum(StatistikEffektivHelper.EffektivNetto)
                };
            })
            .OrderByDescending(v => v.Datum)
            .ThenByDescending(v => v.DokumentId)
            .Take(DetailLetzteVerkaeufe)
            .ToList();

        return dto;
    }

    public static DateTime DetailVon(DateTime bis)
    {
        bis = bis.Date;
        // 26 weeks are 182 days including BisDatum, hence 181.
        var von26Wochen = bis.AddDays(-181);
        // First day of the month 23 months back, so the current month is the 24th slot.
        var von24Monate = new DateTime(bis.Year, bis.Month, 1).AddMonths(-(DetailMonate - 1));
        // The earlier start wins, so the day rows cover both series.
        return von26Wochen < von24Monate ? von26Wochen : von24Monate;
    }

    public static void BaueZeitreihen(ProduktRadarDetailDto dto,
        IEnumerable<(DateTime Datum, decimal Menge, decimal UmsatzNetto)> tage, DateTime bis)
    {
        bis = bis.Date;
        // Slot i starts (26 - i) * 7 - 1 days before BisDatum, so slot 25 runs from BisDatum minus
        // 6 to BisDatum.
        var wochen = new ProduktVerkaufsDetailDto[DetailWochen];
        for (var i = 0; i < DetailWochen; i++)
            wochen[i] = new ProduktVerkaufsDetailDto
            {
                PeriodeStart = bis.AddDays(-(DetailWochen - i) * 7 + 1)
            };

        var monatStart = new DateTime(bis.Year, bis.Month, 1).AddMonths(-(DetailMonate - 1));
        var monate = new ProduktVerkaufsDetailDto[DetailMonate];
        for (var i = 0; i < DetailMonate; i++)
            monate[i] = new ProduktVerkaufsDetailDto
            {
                PeriodeStart = monatStart.AddMonths(i)
            };

        foreach (var tag in tage)
        {
            var datum = tag.Datum.Date;
            if (datum > bis) continue;
            // Counted back from BisDatum as in Analysiere: BisDatum minus 7 gives week 1 and slot
            // 24; older weeks are ignored.
            var wocheIndex = (bis - datum).Days / 7;
            if (wocheIndex < DetailWochen)
            {
                var index = DetailWochen - 1 - wocheIndex;
                wochen[index].Menge += tag.Menge;
                wochen[index].UmsatzNetto += tag.UmsatzNetto;
            }
            // Whole months after monatStart, from the year and month difference; days outside the
            // 24 slots are ignored.
            var monatIndex = (datum.Year - monatStart.Year) * 12 + datum.Month - monatStart.Month;
            if (monatIndex >= 0 && monatIndex < DetailMonate)
            {
                monate[monatIndex].Menge += tag.Menge;
                monate[monatIndex].UmsatzNetto += tag.UmsatzNetto;
            }
        }

        // The average price is 0 for periods without quantity, avoiding a division by zero.
        foreach (var punkt in wochen.Concat(monate))
            punkt.DurchschnittspreisNetto = punkt.Menge != 0m ? punkt.UmsatzNetto / punkt.Menge : 0m;

        dto.Wochen = wochen.ToList();
        dto.Monate = monate.ToList();
    }

    /// <summary>
    /// Mutable accumulator for one group key; it exists only while Analysiere runs.
    /// </summary>
    private sealed class Sammler
    {
        public int ProduktId;
        public string ArtikelNr = "";
        public string Bezeichnung = "";
        public string Kategorie = "";
        public decimal Menge7, Menge30, Menge90, Menge365, MengeZeitraum;
        public decimal UmsatzNetto, UmsatzBrutto, NettoMitEk;
        public decimal MengeVor, UmsatzVor;
        public decimal? MargeSumme;
        public DateTime? LetzterVerkauf;
        /// <summary>
        /// Minimum start values make the first row always replace the empty texts.
        /// </summary>
        private DateTime _juengstesDatum = DateTime.MinValue;
        private int _juengsterBeleg = int.MinValue;
        private int _juengstePosition = int.MinValue;
        public readonly decimal[] Wochen = new decimal[12];
        public readonly HashSet<int> Kunden = new();
        public readonly Dictionary<int, decimal> JeBeleg = new();

        public void Merke(StatistikPositionZeile z, DateTime datum)
        {
            // A row replaces the stored texts only if it is newer by date, then by document id,
            // then by position index. Example: same date and document with a higher position
            // replaces them; an identical triple does not.
            if (datum <= _juengstesDatum && (datum != _juengstesDatum || z.DokumentId <= _juengsterBeleg
                                                                        && !(z.DokumentId == _juengsterBeleg && z.PositionIndex > _juengstePosition)))
                return;
            _juengstesDatum = datum;
            _juengsterBeleg = z.DokumentId;
            _juengstePosition = z.PositionIndex;
            // The article number is trimmed, while description and category are kept as they are.
            ArtikelNr = z.ArtikelNrSnapshot?.Trim() ?? "";
            Bezeichnung = z.BezeichnungSnapshot ?? "";
            Kategorie = z.KategorieSnapshot ?? "";
        }
    }
}
