/*
 * Turns an invoice document into flat per-position statistics rows. Projiziere decides from the
 * document type whether it counts as revenue, optionally admitting pro-forma invoices, and passes
 * relevant documents on. ProjiziereUmsatzrelevant filters the positions, computes each one's
 * discounted raw net via PositionsRohNetto and spreads the document net across them in proportion.
 * It then copies the document context onto every row.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Flaches DTO pro Rechnungsposition für das StatistikPositionen-Modell.
/// </summary>
public sealed class StatistikPositionZeile
{
    public int    FirmaId                { get; set; }
    public int    DokumentId             { get; set; }
    public int    DokumentNr             { get; set; }
    public string DokumentArt            { get; set; } = "";
    public string DokumentStatus         { get; set; } = "";
    public DateTime Rechnungsdatum       { get; set; }
    public DateTime? Leistungsdatum      { get; set; }
    public int? KundeId                  { get; set; }
    public Guid? ErstelltVonBenutzerId   { get; set; }
    /// <summary>
    /// Index within the filtered position list, so blank and excluded shipping lines leave no gaps.
    /// </summary>
    public int PositionIndex             { get; set; }
    public int? ProduktId                { get; set; }
    public string ArtikelNrSnapshot      { get; set; } = "";
    public string BezeichnungSnapshot    { get; set; } = "";
    public string KategorieSnapshot      { get; set; } = "";
    public string Einheit                { get; set; } = "Stck.";
    public decimal Menge                 { get; set; }
    public decimal EinzelpreisNetto      { get; set; }
    public decimal EinzelpreisBrutto     { get; set; }
    public decimal RabattProzent         { get; set; }
    public decimal UstProzent            { get; set; }
    public decimal ZeileNetto            { get; set; }
    public decimal ZeileBrutto           { get; set; }
    public decimal? EkNettoSnapshot      { get; set; }
    public decimal? ZeileEk              { get; set; }
    /// <summary>
    /// Defaults to 1; the projection overwrites it from the document's classification.
    /// </summary>
    public int Vorzeichen                { get; set; } = 1;
    public string Quelle                 { get; set; } = "Manuell";
}

/// <summary>
/// Projiziert eine umsatzrelevante Rechnung in flache Positionszeilen
/// inklusive verteilter Anteile aus rechnungsweiten Zu-/Abschlägen.
/// </summary>
public static class StatistikPositionProjektion
{
    /// <summary>
    /// Returns an empty list for a null document, or for a type that is not revenue-relevant,
    /// unless proformaAlsUmsatz is set and the type parses as a pro-forma invoice.
    /// </summary>
    public static List<StatistikPositionZeile> Projiziere(
        Dokument dok, bool proformaAlsUmsatz = false, bool ohneVersand = false)
    {
        var zeilen = new List<StatistikPositionZeile>();
        if (dok is null)
            return zeilen;

        var klass = StatistikRegeln.Klassifiziere(dok.DokumentTyp);
        if (!klass.IstUmsatzrelevant)
        {
            // Optional Proforma als Umsatz mitnehmen (nur Proforma-Rechnung).
            if (proformaAlsUmsatz
                && StatistikRegeln.TryParseDokumentArt(dok.DokumentTyp, out var art)
                && art == DokumentArt.ProformaRechnung)
            {
                klass = StatistikKlassifikation.Of(StatistikUmsatzWirkung.Positiv,
                    "Proforma-Rechnung — optional als Umsatz");
            }
            else
            {
                return zeilen;
            }
        }

        return ProjiziereUmsatzrelevant(dok, klass, ohneVersand);
    }

    private static List<StatistikPositionZeile> ProjiziereUmsatzrelevant(
        Dokument dok, StatistikKlassifikation klass, bool ohneVersand)
    {
        var zeilen = new List<StatistikPositionZeile>();
        // Null position lists are treated as empty, and blank lines are removed first so they take
        // no share.
        IEnumerable<DokumentPositionSnapshot> positionen = (dok.Positionen ?? new())
            .ExcludeLeerzeilen();
        // Keeps the sequence before shipping is removed, so the shipping share can be taken out of
        // the document net below.
        var mitVersand = positionen;
        if (ohneVersand)
            positionen = positionen.ExcludeVersand();

        // Liste materialisieren: klare Indizierung für die Anteil-Verteilung.
        var list = positionen.ToList();
        if (list.Count == 0)
            return zeilen;

        // Rechnungsnetto (inkl. rechnungsweiter Zu-/Abschläge) anteilig
        // auf die Positionen verteilen.
        var roh      = new decimal[list.Count];
        decimal sumRoh = 0m;
        for (int i = 0; i < list.Count; i++)
        {
            roh[i] = PositionsRohNetto(list[i]);
            sumRoh += roh[i];
        }

        // The document net total is the amount spread over the positions, so any difference
        // between it and the sum of raw values ends up in the row shares.
        decimal dZu  = dok.Netto;
        // Ohne Versand nur den Anteil der übrigen Positionen am Rechnungsnetto verteilen.
        decimal sumMitVersand = ohneVersand ? mitVersand.Sum(p => PositionsRohNetto(p)) : 0m;
        // sumMitVersand is nonzero only with ohneVersand; e.g. goods 100, shipping 20 and document
        // net 108 give dZu = 108 × 100/120 = 90.
        if (sumMitVersand != 0m)
            dZu = Math.Round(dZu * (sumRoh / sumMitVersand), 2, MidpointRounding.AwayFromZero);
        // If the target total or the raw sum is zero, no proportional spread is possible; rows
        // then fall back to their own rounded raw net instead of zero.
        bool verteile = dZu != 0m && sumRoh != 0m;
        var anteile  = new decimal[list.Count];
        if (verteile)
        {
            decimal rest = 0m;
            for (int i = 0; i < list.Count; i++)
            {
                if (i < list.Count - 1)
                {
                    // Example: raw values 100, 50, 50 and dZu 180 give 90, 45 and a last share of
                    // 180 − 135 = 45; equal raw values with dZu 10 give 3.33, 3.33, 3.34, so the
                    // shares always sum to dZu.
                    anteile[i] = Math.Round(dZu * (roh[i] / sumRoh), 2, MidpointRounding.AwayFromZero);
                    rest += anteile[i];
                }
                else
                {
                    anteile[i] = dZu - rest; // letzte Zeile nimmt den Rundungsrest
                }
            }
        }
        else
        {
            for (int i = 0; i < list.Count; i++)
                anteile[i] = Math.Round(roh[i], 2, MidpointRounding.AwayFromZero);
        }

        // Kontextfelder, die für alle Positionszeilen gleich sind.
        var rechnungsdatum = dok.Datum.Date;
        DateTime? leistungsdatum = dok.LeistungsdatumVon?.Date;
        // Customer ids of zero or below and an empty creator Guid are stored as null.
        int? kundeId = dok.KundeId > 0 ? dok.KundeId : null;
        Guid? erstelltVon = dok.User_Id == Guid.Empty ? null : dok.User_Id;

        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];

            decimal ust            = p.UmsatzsteuerProzent;
            decimal zeileNetto     = anteile[i]; // post rabatt + rechnungsanteil
            // Gross is derived from the distributed net, not from the unit gross price; e.g. 90
            // net at 19 % gives 107.10.
            decimal zeileBrutto    = Math.Round(zeileNetto * (1m + ust / 100m), 2, MidpointRounding.AwayFromZero);

            decimal? ekNetto = p.EinkaufspreisNettoSnapshot;
            // Purchase cost uses quantity only, ignoring discount and the distributed share; e.g.
            // 3.335 × 3 = 10.005 rounds away from zero to 10.01.
            decimal? zeileEk = ekNetto == null
                ? null
                : Math.Round(ekNetto.Value * p.Anzahl, 2, MidpointRounding.AwayFromZero);

            zeilen.Add(new StatistikPositionZeile
            {
                FirmaId              = dok.FirmaID,
                DokumentId           = dok.ID,
                DokumentNr           = dok.Nr,
                DokumentArt          = dok.DokumentTyp ?? "",
                DokumentStatus       = dok.DokumentStatus ?? "",
                Rechnungsdatum       = rechnungsdatum,
                Leistungsdatum       = leistungsdatum,
                KundeId              = kundeId,
                ErstelltVonBenutzerId= erstelltVon,
                Vorzeichen           = StatistikRegeln.StatistikVorzeichenFuerBeleg(dok, klass),
                PositionIndex        = i,
                ProduktId            = p.ProduktID > 0 ? p.ProduktID : null,
                ArtikelNrSnapshot    = p.ArtikelNr ?? "",
                BezeichnungSnapshot  = p.Bezeichnung ?? "",
                KategorieSnapshot    = "",
                Einheit              = string.IsNullOrWhiteSpace(p.Einheit) ? "Stck." : p.Einheit,
                Menge                = p.Anzahl,
                EinzelpreisNetto     = p.EinzelpreisNetto,
                EinzelpreisBrutto    = p.EinzelpreisBrutto,
                RabattProzent        = p.RabattProzent,
                UstProzent           = ust,
                ZeileNetto           = zeileNetto,
                ZeileBrutto          = zeileBrutto,
                EkNettoSnapshot      = ekNetto,
                ZeileEk              = zeileEk,
                Quelle               = "Manuell",
            });
        }

        return zeilen;
    }

    /// <summary>
    /// Discounted raw net of one position: unit net × quantity × (1 − discount/100); a null
    /// position counts as 0.
    /// </summary>
    private static decimal PositionsRohNetto(DokumentPositionSnapshot p)
    {
        if (p is null) return 0m;
        var rabatt = 1m - (p.RabattProzent / 100m);
        // Discounts above 100 % clamp the factor to zero instead of making the value negative;
        // e.g. 120 % gives 0.
        if (rabatt < 0m) rabatt = 0m;
        return p.EinzelpreisNetto * p.Anzahl * rabatt;
    }
}
