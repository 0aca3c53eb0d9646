using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Prüfung: kommt ein Anlagegut als geringwertiges Wirtschaftsgut in Betracht?
///
/// Abgegangene Güter, Güter ohne Bemessungsgrundlage sowie Sammelposten, degressive und
/// Elektrofahrzeug-AfA werden nicht geprüft. Güter, deren erfasste Steuerdaten Privatvermögen
/// ausweisen, erhalten keinen Befund. Die GWG-Grenze kommt aus dem Regelwerk zum AfA-Beginn.
///
/// Das Kennzeichen ist eine Meldung, keine Bindung.
/// </summary>
public static class GwgPruefer
{
    /// <summary>
    /// Eine Anschaffung gilt als dicht an der Grenze, wenn sie höchstens den hier gesetzten Anteil
    /// darunter liegt. Fünf Prozent sind keine gesetzliche Schwelle, sondern der Anteil, ab dem ein
    /// Hinweis noch trägt.
    /// </summary>
    public const decimal DichteAnteil = 0.05m;

    /// <summary>Alle Befunde über einer Güterliste.</summary>
    public static IReadOnlyList<GwgBefund> Pruefe(IEnumerable<Anlagegut> gueter, AfaRegelwerk? regelwerk)
    {
        var befunde = new List<GwgBefund>();
        // A null list gives an empty result instead of an exception.
        if (gueter is null)
        {
            return befunde;
        }

        foreach (var gut in gueter)
        {
            // This filter exists only here. PruefeEines called directly still gives a result for
            // disposed assets, pooled assets, and assets with degressive or electric-vehicle
            // depreciation.
            if (gut is null || gut.AbgangDatum.HasValue || gut.Bemessungsgrundlage <= 0m || gut.Methode == AfaMethode.Sammelposten || gut.Methode == AfaMethode.Degressiv || gut.Methode == AfaMethode.Elektrofahrzeug)
            {
                continue;
            }

            var befund = PruefeEines(gut, regelwerk);
            // Only real findings are returned, so an empty list means nothing needs attention.
            if (befund.Art != GwgBefundArt.Ohne)
            {
                befunde.Add(befund);
            }
        }

        return befunde;
    }

    public static GwgBefund PruefeEines(Anlagegut? gut, AfaRegelwerk? regelwerk)
    {
        if (gut is null)
        {
            // Id 0 and an empty name mark the result for a null asset.
            return Ohne(0, string.Empty, 0m);
        }

        var kosten = gut.Bemessungsgrundlage;
        var bezeichnung = gut.Bezeichnung ?? string.Empty;

        // Kein GWG-Befund fuer Anlagen, deren erfasste Steuerdaten erkennbar Privatvermoegen sind
        // (§ 4 Abs. 4 EStG); nicht berechenbare Steuerdaten bleiben im Steuerkreis.
        if (gut.AnlageSteuerdatenJson is not null)
        {
            var steuerdaten = AnlageSteuerdatenRegeln.Parse(gut.AnlageSteuerdatenJson);
            // Daten! relies on IstBerechenbar meaning Daten is set. Steuerdaten that cannot be
            // evaluated do not stop the check.
            if (steuerdaten.IstBerechenbar && steuerdaten.Daten!.Vermoegenszuordnung == AnlageVermoegenszuordnung.Privatvermoegen)
            {
                return Ohne(gut.Id, bezeichnung, kosten);
            }
        }

        // The limit is taken at AfaBeginn, not at the acquisition date.
        var grenzeRegel = regelwerk?.ZumStichtag("AFA-GWG-GRENZE", gut.AfaBeginn);
        if (grenzeRegel?.Wert is null)
        {
            // Ohne hinterlegte Grenze wird ein als GWG gewähltes Gut gemeldet, damit die Wahl
            // nicht ungeprüft bleibt.
            if (gut.Methode != AfaMethode.GeringwertigesWirtschaftsgut)
            {
                return Ohne(gut.Id, bezeichnung, kosten);
            }

            return new GwgBefund
            {
                AnlagegutId = gut.Id,
                Bezeichnung = bezeichnung,
                Anschaffungskosten = kosten,
                Art = GwgBefundArt.GrenzeNichtHinterlegt
            };
        }

        var grenze = grenzeRegel.Wert.Value;
        // A cost exactly at the limit counts as under it.
        var unter = kosten <= grenze;
        var abstand = grenze - kosten;
        // The closeness band is 5 % of the limit, rounded to cents. With a limit of 800, the band
        // is 40.00: a cost of 760.00 is close, 759.99 (distance 40.01) is not.
        var dicht = unter && abstand >= 0m && abstand <= Math.Round(grenze * DichteAnteil, 2, MidpointRounding.AwayFromZero);

        // Any asset under the limit that was not chosen as GWG is reported, whether it is close or
        // not. AbstandZurGrenze is filled only when it is close.
        if (unter && gut.Methode != AfaMethode.GeringwertigesWirtschaftsgut)
        {
            return new GwgBefund
            {
                AnlagegutId = gut.Id,
                Bezeichnung = bezeichnung,
                Anschaffungskosten = kosten,
                Grenze = grenze,
                AbstandZurGrenze = dicht ? abstand : null,
                Art = GwgBefundArt.KommtAlsGwgInBetracht
            };
        }

        // Above the limit, dicht is always false, so this branch only reaches assets chosen as
        // GWG.
        if (dicht)
        {
            // Als GWG gewählt, aber dicht unter der Grenze: der Hinweis dient der Prüfung der Wahl.
            return new GwgBefund
            {
                AnlagegutId = gut.Id,
                Bezeichnung = bezeichnung,
                Anschaffungskosten = kosten,
                Grenze = grenze,
                AbstandZurGrenze = abstand,
                Art = GwgBefundArt.DichtAnDerGrenze
            };
        }

        // Reached for assets above the limit, whatever their method, and for GWG choices well
        // below it.
        return Ohne(gut.Id, bezeichnung, kosten);
    }

    private static GwgBefund Ohne(int id, string bezeichnung, decimal kosten)
    {
        return new GwgBefund
        {
            AnlagegutId = id,
            Bezeichnung = bezeichnung,
            Anschaffungskosten = kosten,
            Art = GwgBefundArt.Ohne
        };
    }
}

/// <summary>Ein Befund zu einem einzelnen Anlagegut.</summary>
public sealed class GwgBefund
{
    public int AnlagegutId { get; init; }

    public string Bezeichnung { get; init; } = string.Empty;

    /// <summary>Die Basis der Prüfung: die Bemessungsgrundlage des Gutes.</summary>
    public decimal Anschaffungskosten { get; init; }

    public decimal? Grenze { get; init; }

    /// <summary>Der Abstand unter der Grenze; nur gesetzt, wenn das Gut dicht an der Grenze liegt.</summary>
    public decimal? AbstandZurGrenze { get; init; }

    public GwgBefundArt Art { get; init; }
}
