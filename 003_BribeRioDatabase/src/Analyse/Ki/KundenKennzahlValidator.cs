/*
 * Checks metric requests against the catalog and the user's rights. It returns the accepted
 * requests in normalised form plus an error text per column key. Each request passes, in order,
 * through the checks for a known metric, permission, a unique column key, then each parameter name
 * and value. The first failure records an error and skips the request. Accepted requests get the
 * catalog's spelling of the metric, parameter names and values, plus defaults for omitted
 * parameters.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

/// <summary>Geprüfte, normalisierte Kennzahl-Anforderung.</summary>
public sealed class KundenKennzahlAnforderung
{
    public string Kennzahl { get; init; } = "";
    public IReadOnlyDictionary<string, string> Parameter { get; init; } =
        new Dictionary<string, string>();
    /// <summary>Spaltenschlüssel je Anforderung; gleiche Kennzahl mit anderer Parametrisierung braucht einen eigenen.</summary>
    public string SpaltenKey { get; init; } = "";
}

/// <summary>Prüfergebnis je Anforderung (gültig oder mit Begründung).</summary>
public sealed class KundenKennzahlPruefung
{
    public IReadOnlyList<KundenKennzahlAnforderung> Gueltig { get; init; } =
        Array.Empty<KundenKennzahlAnforderung>();
    /// <summary>SpaltenKey → Grund; leere Liste = alles gültig.</summary>
    public IReadOnlyDictionary<string, string> Fehler { get; init; } =
        new Dictionary<string, string>();
}

public static class KundenKennzahlValidator
{
    /// <summary>Prüft je Anforderung Kennzahl, Rechte, Parameterart und erlaubten Wert.</summary>
    public static KundenKennzahlPruefung Pruefe(
        IReadOnlyList<KundenKennzahlAnforderung> anforderungen, AnalyseKiBerechtigungen rechte)
    {
        var gueltig = new List<KundenKennzahlAnforderung>();
        // Column keys are compared case-insensitively both for errors and for duplicate detection,
        // so "Umsatz" and "umsatz" collide.
        var fehler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null request list is treated as empty.
        foreach (var anforderung in anforderungen ?? Array.Empty<KundenKennzahlAnforderung>())
        {
            // A blank SpaltenKey falls back to the metric name, so two requests for the same
            // metric without their own keys conflict.
            var spaltenKey = string.IsNullOrWhiteSpace(anforderung.SpaltenKey)
                ? anforderung.Kennzahl : anforderung.SpaltenKey;
            var def = KundenKennzahlKatalog.Finde(anforderung.Kennzahl);
            if (def is null)
            {
                fehler[spaltenKey] = $"Unbekannte Kennzahl '{anforderung.Kennzahl}'. Verfuegbar: "
                    + string.Join(", ", KundenKennzahlKatalog.Alle.Select(k => k.Key));
                continue;
            }
            if (!def.Erlaubt(rechte))
            {
                fehler[spaltenKey] = $"Keine Berechtigung fuer '{def.Titel}' (Bereich {def.Rechte}).";
                continue;
            }
            // The duplicate check comes after the catalog and permission checks, so an unknown or
            // forbidden request does not claim its key; for a later duplicate, the first request
            // stays in Gueltig while an error is stored under the same key.
            if (!gesehen.Add(spaltenKey))
            {
                fehler[spaltenKey] = $"SpaltenKey '{spaltenKey}' ist mehrfach vergeben.";
                continue;
            }

            // Parameter normalisieren: unbekannte Namen/Werte ablehnen, Standardwerte ergänzen.
            var normalisiert = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ok = true;
            // A null parameter dictionary is treated as empty, so the request simply gets all
            // defaults.
            foreach (var param in anforderung.Parameter ?? new Dictionary<string, string>())
            {
                var def2 = def.Param(param.Key);
                if (def2 is null)
                {
                    fehler[spaltenKey] = $"Unbekannter Parameter '{param.Key}' fuer '{def.Key}'.";
                    ok = false;
                    break;
                }
                // Values are matched case-insensitively against the permitted list.
                if (!def2.ErlaubteWerte.Contains(param.Value, StringComparer.OrdinalIgnoreCase))
                {
                    fehler[spaltenKey] = $"Ungueltiger Wert '{param.Value}' fuer Parameter '{param.Key}'. "
                        + $"Erlaubt: {string.Join(", ", def2.ErlaubteWerte)}.";
                    ok = false;
                    break;
                }
                // The stored value is the catalog's spelling of the matching permitted value, not
                // the input's casing, and the stored name is the catalog's parameter name.
                normalisiert[def2.Name] = def2.ErlaubteWerte.First(w =>
                    string.Equals(w, param.Value, StringComparison.OrdinalIgnoreCase));
            }
            if (!ok) continue;
            // Every parameter the definition declares ends up present, so later code can read
            // parameters without checking whether they exist.
            foreach (var p in def.Parameter)
                if (!normalisiert.ContainsKey(p.Name)) normalisiert[p.Name] = p.Standardwert;

            gueltig.Add(new KundenKennzahlAnforderung
            {
                Kennzahl = def.Key,
                Parameter = normalisiert,
                SpaltenKey = spaltenKey,
            });
        }

        return new KundenKennzahlPruefung { Gueltig = gueltig, Fehler = fehler };
    }
}
