using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Eine Korrekturbuchung des Abschluss-Plans: was der Abschluss tatsächlich verbucht.
/// </summary>
public sealed record InventurGeplanteBuchung(
    int PositionId,
    int ProduktId,
    string ArtikelNr,
    string Bezeichnung,
    int SollMenge,
    int IstMenge,
    int Differenz,
    InventurAbweichungsGrund Grund,
    string Kommentar)
{
    /// <summary>
    /// Soll 10, Ist 7 gives "10 → 7", with invariant digits.
    /// </summary>
    public string MengenAnzeige =>
        string.Format(CultureInfo.InvariantCulture, "{0} → {1}", SollMenge, IstMenge);

    /// <summary>
    /// Only positive values get a sign added: 3 gives "+3", -2 gives "-2", 0 gives "0".
    /// </summary>
    public string DifferenzAnzeige =>
        Differenz > 0
            ? "+" + Differenz.ToString(CultureInfo.InvariantCulture)
            : Differenz.ToString(CultureInfo.InvariantCulture);

    public string GrundAnzeige =>
        InventurTexte.GrundLabel(Grund);

    /// <summary>
    /// A zero difference is not counted as surplus.
    /// </summary>
    public bool IstMehrbestand =>
        Differenz > 0;
}

/// <summary>
/// Baut aus dem Abschluss-Plan die zu verbuchenden Korrekturbuchungen.
/// </summary>
public static class InventurBuchungsVorschau
{
    /// <summary>
    /// Liefert die Korrekturen eines abschlussfähigen Plans als Buchungen; ist der Plan
    /// nicht abschlussfähig oder ohne Korrekturen, ist die Liste leer.
    ///
    /// <paramref name="artikel"/> liefert Artikelnummer und Bezeichnung zur Korrektur.
    /// Fehlt die Artikelnummer, wird "#" mit der Produkt-Id angezeigt.
    ///
    /// Sortiert nach Bezeichnung (ohne Groß-/Kleinschreibung, aktuelle Kultur), dann
    /// nach Artikelnummer (ordinal).
    /// </summary>
    public static IReadOnlyList<InventurGeplanteBuchung> Aus(
        InventurAbschlussPlan? plan,
        Func<InventurKorrektur, (string ArtikelNr, string Bezeichnung)?>? artikel)
    {
        // Any unusable plan yields an empty list rather than an exception.
        if (plan is null || !plan.IstAbschlussfaehig || plan.Korrekturen is null || plan.Korrekturen.Count == 0)
        {
            return Array.Empty<InventurGeplanteBuchung>();
        }

        var buchungen = new List<InventurGeplanteBuchung>();
        foreach (var korrektur in plan.Korrekturen)
        {
            // Null entries are skipped, so the result can be shorter than plan.Korrekturen.
            if (korrektur is null)
            {
                continue;
            }

            var stamm = artikel?.Invoke(korrektur);
            // Missing master data or a blank number gives "#" plus the id, e.g. ProduktId 42
            // becomes "#42". IsNullOrWhiteSpace is true for null, so the stamm! branch always has
            // a value.
            var artikelNr = string.IsNullOrWhiteSpace(stamm?.ArtikelNr)
                ? "#" + korrektur.ProduktId.ToString(CultureInfo.InvariantCulture)
                : stamm!.Value.ArtikelNr;

            buchungen.Add(new InventurGeplanteBuchung(
                korrektur.PositionId,
                korrektur.ProduktId,
                artikelNr,
                stamm?.Bezeichnung ?? "",
                korrektur.SollMenge,
                korrektur.IstMenge,
                korrektur.Differenz,
                korrektur.Grund,
                korrektur.Kommentar ?? ""));
        }

        // Ties on Bezeichnung fall back to ArtikelNr; empty Bezeichnungen sort first. OrderBy is
        // stable, so fully equal keys keep plan order.
        return buchungen
            .OrderBy(b => b.Bezeichnung, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(b => b.ArtikelNr, StringComparer.Ordinal)
            .ToList();
    }
}
