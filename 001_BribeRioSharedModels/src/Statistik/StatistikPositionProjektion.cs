using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;

namespace BribeRio.SharedModels.Statistik;

/// <summary>
/// Zentrale Projektion einer Dokument-Position in eine Statistik-Zeile.
/// Keine UI-Abhängigkeit.
/// </summary>
public static class StatistikPositionProjektion
{
    /// <summary>
    /// Projektion eines Dokuments und seiner Positionen in kanonische
    /// Statistik-Zeilen. Gibt eine leere Liste, wenn das Dokument nicht
    /// umsatzrelevant ist (Angebot, Auftrag, Lieferschein, Mahnung usw.).
    /// <para><paramref name="proformaAlsUmsatz"/>: wenn true, werden
    /// Proforma-Rechnungen als Umsatz gezählt (Einstellungs-Flag).</para>
    /// </summary>
    public static List<StatistikPositionZeile> Projiziere(
        Dokument? dok,
        bool proformaAlsUmsatz = false,
        bool ohneVersand = false)
    {
        var result = new List<StatistikPositionZeile>();
        if (dok == null) return result;

        // Belegentwürfe gehören nicht in die Statistik.
        if (BelegentwurfRegel.Ist(dok)) return result;

        // Dokumenttyp → Statistik-Wirkung
        var klass = StatistikRegeln.Klassifiziere(dok.DokumentTyp);
        if (!klass.IstUmsatzrelevant)
        {
            // Proforma ist standardmäßig nicht umsatzrelevant. Über den
            // Schalter "Proforma als Umsatz zählen" wird sie als Umsatz gewertet.
            if (proformaAlsUmsatz
                && StatistikRegeln.TryParseDokumentArt(dok.DokumentTyp, out var art)
                && art == DokumentArt.ProformaRechnung)
            {
                // The override only applies when the type parses to the ProformaRechnung enum
                // value. A type recognised only by its text stays not relevant even with the flag
                // set.
                klass = StatistikKlassifikation.Of(
                    StatistikUmsatzWirkung.Positiv,
                    "Proforma-Rechnung — optional als Umsatz");
            }
            else
            {
                return result;
            }
        }

        return ProjiziereUmsatzrelevant(dok, klass, ohneVersand);
    }

    /// <summary>
    /// Callers pass only a relevance classification. Rows come out in the order of the filtered
    /// positions, and a row's PositionIndex is its place in that filtered list.
    /// </summary>
    private static List<StatistikPositionZeile> ProjiziereUmsatzrelevant(
        Dokument dok,
        StatistikKlassifikation klass,
        bool ohneVersand)
    {
        var result = new List<StatistikPositionZeile>();

        // Eine Zeile je Position. Leerzeilen laufen vorher raus, sonst
        // stünden sie mit Menge 0 in der Statistik.
        var positionen = (dok.Positionen ?? new List<DokumentPositionSnapshot>())
            .ExcludeLeerzeilen();

        // Shipping lines are removed before the net is distributed, so with ohneVersand only the
        // remaining positions' share of dok.Netto is spread over them.
        var mitVersand = positionen;
        if (ohneVersand)
            positionen = positionen.ExcludeVersand();

        // Positionen ohne Betrag erzeugen keine Zeile.
        positionen = positionen.Where(p => !Positionen.ZeileOhneBetrag.Ist(p));

        var positionenList = positionen.ToList();
        // A document whose positions are all filtered out yields no rows, even if dok.Netto is
        // non-zero.
        if (positionenList.Count == 0) return result;

        // Verteilung des Beleg-Nettos auf die Positionen im Verhältnis ihrer
        // Roh-Nettowerte. Fallback, wenn kein Beleg-Netto vorliegt oder die
        // Positionen zusammen keinen Wert haben: gerundeter Roh-Nettowert
        // je Position (keine Division durch 0).
        var rohNetto = new decimal[positionenList.Count];
        decimal einerlei = 0m;
        for (int k = 0; k < positionenList.Count; k++)
        {
            rohNetto[k] = PositionsRohNetto(positionenList[k]);
            einerlei += rohNetto[k];
        }
        var belegNetto = dok.Netto;
        if (ohneVersand)
        {
            // Anteil der Versandpositionen am Beleg-Netto herausrechnen.
            var einerleiMitVersand = mitVersand
                .Where(p => !Positionen.ZeileOhneBetrag.Ist(p))
                .Sum(p => PositionsRohNetto(p));
            if (einerleiMitVersand != 0m)
                belegNetto = Math.Round(belegNetto * (einerlei / einerleiMitVersand), 2, MidpointRounding.AwayFromZero);
        }
        // Distribution needs both values non-zero: belegNetto 0 would give all-zero rows, and a
        // sum of 0 would divide by zero. Negative sums still distribute.
        bool nettoVerteilt = belegNetto != 0m && einerlei != 0m;

        var zeilenNetto = new decimal[positionenList.Count];
        if (nettoVerteilt)
        {
            // Runden je Position; der Rest geht an die letzte Position, damit
            // die Summe der Positionen dem Beleg-Netto entspricht.
            decimal zugewiesen = 0m;
            for (int k = 0; k < positionenList.Count; k++)
            {
                if (k < positionenList.Count - 1)
                {
                    // Example: belegNetto 100 over raw values 1, 1, 1 gives 33.33 and 33.33 here,
                    // and the last position gets 33.34.
                    zeilenNetto[k] = Math.Round(
                        belegNetto * (rohNetto[k] / einerlei),
                        2,
                        MidpointRounding.AwayFromZero);
                    zugewiesen += zeilenNetto[k];
                }
                else
                {
                    // The last position absorbs the rounding remainder even when its own raw value
                    // is 0. This keeps the row sum exactly equal to belegNetto.
                    zeilenNetto[k] = belegNetto - zugewiesen;
                }
            }
        }
        else
        {
            // Without distribution each row carries its own rounded raw net. The rows then need
            // not add up to dok.Netto.
            for (int k = 0; k < positionenList.Count; k++)
                zeilenNetto[k] = Math.Round(rohNetto[k], 2, MidpointRounding.AwayFromZero);
        }

        // Kopfdaten einmal je Beleg ermitteln.
        var datum = dok.Datum.Date;
        var leistungsdatum = dok.LeistungsdatumVon?.Date;
        // Zero or negative customer ids count as "no customer", in line with the null meaning on
        // KundeId.
        var kundeId = dok.KundeId is > 0 ? dok.KundeId : (int?)null;
        var ersteller = dok.User_Id != Guid.Empty ? dok.User_Id : (Guid?)null;

        for (var idx = 0; idx < positionenList.Count; idx++)
        {
            var pos = positionenList[idx];
            var ust = pos.UmsatzsteuerProzent;
            var zNetto = zeilenNetto[idx];
            // Gross is derived from the distributed net, not from the position's gross price.
            // Example: 33.34 at 19 % gives 39.6746, rounded to 39.67.
            var zBrutto = Math.Round(zNetto * (1m + ust / 100m), 2, MidpointRounding.AwayFromZero);
            var ekNetto = pos.EinkaufspreisNettoSnapshot;
            // Purchase cost uses the raw quantity and ignores discount and distribution. An
            // unknown cost stays null, so margins are not computed against 0.
            var zeileEk = ekNetto.HasValue
                ? Math.Round(ekNetto.Value * pos.Anzahl, 2, MidpointRounding.AwayFromZero)
                : (decimal?)null;

            // ZeileNetto and ZeileBrutto are stored unsigned; the document-type sign travels
            // separately in Vorzeichen.
            result.Add(new StatistikPositionZeile
            {
                FirmaId = dok.FirmaID,
                DokumentId = dok.ID,
                DokumentNr = dok.Nr,
                DokumentArt = dok.DokumentTyp ?? "",
                DokumentStatus = dok.DokumentStatus ?? "",
                Rechnungsdatum = datum,
                Leistungsdatum = leistungsdatum,
                KundeId = kundeId,
                ErstelltVonBenutzerId = ersteller,
                Vorzeichen = StatistikRegeln.StatistikVorzeichenFuerBeleg(dok, klass),
                PositionIndex = idx,
                ProduktId = pos.ProduktID > 0 ? pos.ProduktID : null,
                ArtikelNrSnapshot = pos.ArtikelNr ?? "",
                BezeichnungSnapshot = pos.Bezeichnung ?? "",
                KategorieSnapshot = "",
                Einheit = string.IsNullOrWhiteSpace(pos.Einheit) ? "Stck." : pos.Einheit,
                Menge = pos.Anzahl,
                EinzelpreisNetto = pos.EinzelpreisNetto,
                EinzelpreisBrutto = pos.EinzelpreisBrutto,
                RabattProzent = pos.RabattProzent,
                UstProzent = ust,
                ZeileNetto = zNetto,
                ZeileBrutto = zBrutto,
                EkNettoSnapshot = ekNetto,
                ZeileEk = zeileEk,
                Quelle = "Manuell",
            });
        }

        return result;
    }

    /// <summary>
    /// Roh-Nettowert einer Position: Einzelpreis netto × Anzahl, abzüglich
    /// Rabatt. Der Rabattfaktor wird nicht negativ.
    /// </summary>
    private static decimal PositionsRohNetto(DokumentPositionSnapshot p)
    {
        if (p == null) return 0m;
        // Example: a 150 % discount gives factor −0.5, which is clamped to 0 so the line does not
        // turn into a negative amount.
        var faktor = 1m - p.RabattProzent / 100m;
        if (faktor < 0m) faktor = 0m;
        return p.EinzelpreisNetto * p.Anzahl * faktor;
    }
}
