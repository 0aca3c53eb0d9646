namespace BribeRio.Database.Analyse.Ki;

/// <summary>
/// Ergebnis der Validierung: die nutzbaren Anforderungen (mit ergänzten
/// Standardwerten) plus die fehlerhaften, je SpaltenKey (leerer Schlüssel fällt
/// auf die Kennzahl zurück).
/// </summary>
public sealed class KundenKennzahlPruefung
{
    /// <summary>
    /// Every accepted request carries its column key and a full parameter set, including defaults.
    /// </summary>
    public IReadOnlyList<KundenKennzahlAnforderung> Gueltig { get; init; } = Array.Empty<KundenKennzahlAnforderung>();
    /// <summary>
    /// Keyed case-insensitively by column key; one entry per failing key, the last error written
    /// wins.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fehler { get; init; } = new Dictionary<string, string>();
}

public static class KundenKennzahlValidator
{
    /// <summary>
    /// Prüft jede Anforderung einzeln — eine ungültige Kennzahl beschädigt nicht
    /// den gesamten Abruf.
    /// Prüft: Kennzahl bekannt, Rechte, SpaltenKey eindeutig, Parameter bekannt
    /// und Wert erlaubt. Fehlende Parameter bekommen ihren Standardwert.
    /// </summary>
    public static KundenKennzahlPruefung Pruefe(
        IReadOnlyList<KundenKennzahlAnforderung> anforderungen,
        AnalyseKiBerechtigungen rechte)
    {
        var gueltig = new List<KundenKennzahlAnforderung>();
        // Case-insensitive so "Umsatz" and "umsatz" count as the same column.
        var fehler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var vergeben = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null list yields an empty result instead of throwing.
        foreach (var a in anforderungen ?? Array.Empty<KundenKennzahlAnforderung>())
        {
            // Without an explicit column key the metric name itself is the key, so requesting one
            // metric twice needs distinct keys.
            var key = string.IsNullOrWhiteSpace(a.SpaltenKey) ? a.Kennzahl : a.SpaltenKey;
            var def = KundenKennzahlKatalog.Finde(a.Kennzahl);
            if (def == null)
            {
                fehler[key] = $"Unbekannte Kennzahl '{a.Kennzahl}'. Verfuegbar: " +
                              string.Join(", ", KundenKennzahlKatalog.Alle.Select(k => k.Key));
                continue;
            }
            // Rights are checked before the key is reserved, so a rejected request does not block
            // its key for later entries.
            if (!def.Erlaubt(rechte))
            {
                fehler[key] = $"Keine Berechtigung fuer '{def.Titel}' (Bereich {def.Rechte}).";
                continue;
            }
            // Only valid, permitted requests reserve a key; the second use of a key fails, the
            // first stays valid.
            if (!vergeben.Add(key))
            {
                fehler[key] = $"SpaltenKey '{key}' ist mehrfach vergeben.";
                continue;
            }

            // Parameter: unbekannte oder ungültige Werte → genau diese Kennzahl
            // scheitert, der Rest läuft weiter.
            var parameter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var paramOk = true;
            foreach (var (name, wert) in a.Parameter ?? new Dictionary<string, string>())
            {
                var pDef = def.Param(name);
                if (pDef == null)
                {
                    fehler[key] = $"Unbekannter Parameter '{name}' fuer '{def.Key}'.";
                    paramOk = false;
                    // The first bad parameter ends the check for this request; later parameters
                    // are not reported.
                    break;
                }
                if (!pDef.ErlaubteWerte.Contains(wert, StringComparer.OrdinalIgnoreCase))
                {
                    fehler[key] = $"Ungueltiger Wert '{wert}' fuer Parameter '{name}'. " +
                                  $"Erlaubt: {string.Join(", ", pDef.ErlaubteWerte)}.";
                    paramOk = false;
                    break;
                }
                // Auf die Schreibweise aus dem Katalog normalisieren.
                parameter[pDef.Name] = pDef.ErlaubteWerte.First(w =>
                    string.Equals(w, wert, StringComparison.OrdinalIgnoreCase));
            }
            // Skipped requests have already reserved their key, so a later request with the same
            // key is reported as a duplicate.
            if (!paramOk) continue;

            // Defaults are filled only for parameters the caller omitted, after the given ones
            // were normalised.
            foreach (var pDef in def.Parameter)
                if (!parameter.ContainsKey(pDef.Name))
                    parameter[pDef.Name] = pDef.Standardwert;

            gueltig.Add(new KundenKennzahlAnforderung
            {
                Kennzahl = def.Key,
                Parameter = parameter,
                SpaltenKey = key
            });
        }

        return new KundenKennzahlPruefung { Gueltig = gueltig, Fehler = fehler };
    }
}
