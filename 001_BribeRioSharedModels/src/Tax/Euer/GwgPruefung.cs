using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ein Befund der GWG-Prüfung zu einem Anlagegut.
/// </summary>
public sealed class GwgBefund
{
    public int AnlagegutId { get; init; }
    public decimal Anschaffungskosten { get; init; }
    public decimal? Grenze { get; init; }
    public decimal? AbstandZurGrenze { get; init; }
    public GwgBefundArt Art { get; init; }
    public string Bezeichnung { get; init; } = string.Empty;
}

/// <summary>
/// Prüft Anlagegüter gegen die GWG-Grenze (§ 6 Abs. 2 EStG), die das Regelwerk zum AfA-Beginn liefert:
/// Güter unter der Grenze, die nicht als GWG geführt werden, Güter dicht an der Grenze und GWG ohne hinterlegte Grenze.
/// Abgegangene Güter und Sammelposten sind ausgenommen.
/// </summary>
public static class GwgPruefer
{
    /// <summary>
    /// Anteil der Grenze (5 %), innerhalb dessen ein Gut als dicht an der Grenze gilt.
    /// </summary>
    public const decimal DichteAnteil = 0.05m;

    /// <summary>
    /// A null sequence gives an empty list; the result holds only findings whose kind is not Ohne.
    /// </summary>
    public static IReadOnlyList<GwgBefund> Pruefe(IEnumerable<Anlagegut> gueter, AfaRegelwerk? regelwerk)
    {
        List<GwgBefund> befunde = new();
        if (gueter is null)
        {
            return befunde;
        }

        foreach (Anlagegut gut in gueter)
        {
            // Disposed assets and assets with a base of zero or less are skipped.
            if (gut is null || gut.AbgangDatum is not null || gut.Bemessungsgrundlage <= 0m)
            {
                continue;
            }
            // Sammelposten sind von dieser Prüfung ausgenommen.
            if (gut.Methode == AfaMethode.Sammelposten)
            {
                continue;
            }

            GwgBefund befund = PruefeEines(gut, regelwerk);
            if (befund.Art != GwgBefundArt.Ohne)
            {
                befunde.Add(befund);
            }
        }

        return befunde;
    }

    /// <summary>
    /// A null asset gives an Ohne finding with id 0, which Pruefe drops.
    /// </summary>
    public static GwgBefund PruefeEines(Anlagegut? gut, AfaRegelwerk? regelwerk)
    {
        if (gut is null)
        {
            return Ohne(0, string.Empty, 0m);
        }

        decimal kosten = gut.Bemessungsgrundlage;
        string bezeichnung = gut.Bezeichnung ?? string.Empty;
        // The limit is looked up at the depreciation start, not the purchase date, so the rule in
        // force then applies.
        AfaRegel? regel = regelwerk?.ZumStichtag("AFA-GWG-GRENZE", gut.AfaBeginn);
        if (regel?.Wert is null)
        {
            // Ohne hinterlegte Grenze wird nur ein als GWG geführtes Gut gemeldet.
            return gut.Methode == AfaMethode.GeringwertigesWirtschaftsgut
                ? new GwgBefund { AnlagegutId = gut.Id, Bezeichnung = bezeichnung, Anschaffungskosten = kosten, Art = GwgBefundArt.GrenzeNichtHinterlegt }
                : Ohne(gut.Id, bezeichnung, kosten);
        }

        decimal grenze = regel.Wert.Value;
        // An amount exactly at the limit counts as below it: with a limit of 800, a cost of 800 is
        // still a candidate.
        bool unterGrenze = kosten <= grenze;
        decimal abstand = grenze - kosten;
        // "Close" means at most 5 % of the limit, rounded to the cent, below it: with a limit of
        // 800, costs from 760 to 800.
        bool dicht = unterGrenze && abstand >= 0m
            && abstand <= decimal.Round(grenze * DichteAnteil, 2, MidpointRounding.AwayFromZero);

        // Unter der Grenze, aber nicht als geringwertiges Wirtschaftsgut geführt.
        if (unterGrenze && gut.Methode != AfaMethode.GeringwertigesWirtschaftsgut)
        {
            // The distance is filled only when the asset is also close to the limit, otherwise it
            // stays null.
            return new GwgBefund
            {
                AnlagegutId = gut.Id, Bezeichnung = bezeichnung, Anschaffungskosten = kosten,
                Grenze = grenze, AbstandZurGrenze = dicht ? abstand : (decimal?)null,
                Art = GwgBefundArt.KommtAlsGwgInBetracht
            };
        }

        // Reached only by assets already booked as GWG that lie close below the limit.
        if (dicht)
        {
            return new GwgBefund
            {
                AnlagegutId = gut.Id, Bezeichnung = bezeichnung, Anschaffungskosten = kosten,
                Grenze = grenze, AbstandZurGrenze = abstand, Art = GwgBefundArt.DichtAnDerGrenze
            };
        }

        return Ohne(gut.Id, bezeichnung, kosten);
    }

    private static GwgBefund Ohne(int id, string bezeichnung, decimal kosten)
        => new() { AnlagegutId = id, Bezeichnung = bezeichnung, Anschaffungskosten = kosten, Art = GwgBefundArt.Ohne };
}
