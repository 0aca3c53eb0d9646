/*
 * Checks one document read-only and reports the findings as JSON. It loads the document, its
 * positions, its customer and all documents within three months either side.
 * AnalyseKiRechnungPruefung.Pruefe receives these together with company data and the current time.
 * The findings come back alongside counts of errors and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki
{
    public sealed partial class AnalyseKiTools
    {
        private async Task<string> RechnungPruefenAsync(JsonElement args, CancellationToken ct)
        {
            if (!_daten.Rechte.Dokumente) return Fehler("Keine Berechtigung fuer Belege.");
            if (!TryInt(args, "belegId", out var belegId)) return Fehler("Parameter 'belegId' fehlt (id aus belege_suchen/kunde_360).");
            var beleg = await _daten.BelegLadenAsync(belegId, ct);
            if (beleg is null) return Fehler($"Beleg {belegId} nicht gefunden.");
            IReadOnlyList<DokumentPositionSnapshot> positionen;
            // If positions cannot be loaded, the check still runs on an empty list and
            // positionenGeprueft reports 0.
            try { positionen = await _daten.BelegPositionenAsync(belegId, ct); }
            catch { positionen = Array.Empty<DokumentPositionSnapshot>(); }
            // The customer is loaded only for a set, positive id; otherwise Pruefe receives null.
            var kunde = beleg.KundeId is { } kid and > 0 ? await _daten.KundeLadenAsync(kid, ct) : null;
            IReadOnlyList<Dokument> referenzen = await _daten.BelegeImZeitraumAsync(beleg.Datum.AddMonths(-3), beleg.Datum.AddMonths(3), ct);
            var befunde = AnalyseKiRechnungPruefung.Pruefe(beleg, positionen, kunde, _daten.Firma, referenzen, _daten.Jetzt);
            return JsonSerializer.Serialize(new
            {
                beleg = BelegJson(beleg),
                positionenGeprueft = positionen.Count,
                fehler = befunde.Count(b => b.Status == "fehler"),
                warnungen = befunde.Count(b => b.Status == "warnung"),
                befunde = befunde.Select(b => new { b.Bereich, b.Status, b.Text }),
                hinweis = "Read-only-Pruefung: Es wurde nichts veraendert.",
            }, Json);
        }
    }
}
