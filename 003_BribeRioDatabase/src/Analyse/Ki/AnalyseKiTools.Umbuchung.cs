/*
 * Turns an AI tool call's JSON arguments into a rebooking draft that is only stored and never
 * booked. The checks run in a fixed order, and each failure returns Fehler(...) early: drafts
 * enabled, storage rights, product id, a positive quantity, then both location names. Locations
 * are matched by name against _daten.LagerOrteAsync, and the product is looked up in
 * _daten.LagerbestaendeAsync. The draft is registered through _entwuerfe.Anlegen, and its id is
 * returned via EntwurfErgebnis.
 */
using System.Text.Json;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

public sealed partial class AnalyseKiTools
{
    /// <summary>
    /// Legt einen Umbuchungs-Entwurf an — noch NICHT ausgeführt. So kann die KI
    /// eine Umbuchung vorschlagen, ohne sie zu buchen.
    ///
    /// Löst Produkt, Quell- und Zielort gegen die echten Daten auf.
    /// </summary>
    private async Task<string> Umbuchen(JsonElement args, CancellationToken ct)
    {
        if (!EntwuerfeAktiv)
            return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        if (!_daten.Rechte.Lager)
            return Fehler("Keine Berechtigung fuer Lagerdaten.");
        if (!TryInt(args, "produktId", out var produktId))
            return Fehler("Parameter 'produktId' fehlt (id aus produkt_suchen).");
        // A missing or unparseable quantity becomes 0 and fails the check below, the same way a
        // negative value does.
        var menge = TryDecimalOpt(args, "menge") ?? 0m;
        if (menge <= 0m)
            return Fehler("Parameter 'menge' fehlt oder ist <= 0.");

        // Trimming makes whitespace-only names count as missing.
        var vonName = (TryString(args, "vonLager") ?? "").Trim();
        var nachName = (TryString(args, "nachLager") ?? "").Trim();
        if (vonName.Length == 0 || nachName.Length == 0)
            return Fehler("Parameter 'vonLager' und 'nachLager' (Lagerort-Namen) sind Pflicht.");

        var lagerorte = await _daten.LagerOrteAsync(ct);
        // The first case-insensitive match wins, so duplicate location names resolve to the first
        // entry.
        var von = lagerorte.FirstOrDefault(o => string.Equals(o.Name, vonName, StringComparison.OrdinalIgnoreCase));
        var nach = lagerorte.FirstOrDefault(o => string.Equals(o.Name, nachName, StringComparison.OrdinalIgnoreCase));
        // The error lists every existing location name so the caller can retry with a valid one.
        if (von == null)
            return Fehler($"Lagerort '{vonName}' nicht gefunden. Vorhandene: {string.Join(", ", lagerorte.Select(o => o.Name))}.");
        if (nach == null)
            return Fehler($"Lagerort '{nachName}' nicht gefunden. Vorhandene: {string.Join(", ", lagerorte.Select(o => o.Name))}.");
        // Ids are compared rather than the typed names, so two spellings of the same location are
        // also rejected.
        if (von.Id == nach.Id)
            return Fehler("Quell- und Ziel-Lagerort sind identisch.");

        // Bestand am Quellort; der Produktname kommt notfalls aus einem anderen Lagerort.
        var lagerbestaende = await _daten.LagerbestaendeAsync(ct);
        var artikel = lagerbestaende.FirstOrDefault(l => l.Produkt?.Id == produktId && l.Lagerort?.Id == von.Id);
        // The name comes from the source-location stock, else from any location holding the
        // product, else a placeholder such as "Artikel-ID 42". A product with no stock anywhere
        // still yields a draft, with verfuegbar 0.
        var produktName = artikel?.Produkt?.Bezeichnung
            ?? lagerbestaende.FirstOrDefault(l => l.Produkt?.Id == produktId)?.Produkt?.Bezeichnung
            ?? $"Artikel-ID {produktId}";
        var verfuegbar = artikel?.Verfuegbar ?? 0;

        var entwurf = new AnalyseKiUmbuchungEntwurf
        {
            ProduktId = produktId,
            ProduktName = produktName,
            Menge = menge,
            VonLagerOrtId = von.Id,
            VonLagerOrt = von.Name ?? vonName,
            NachLagerOrtId = nach.Id,
            NachLagerOrt = nach.Name ?? nachName
        };

        var zeilen = new List<KeyValuePair<string, string>>
        {
            new("Artikel", produktName),
            new("Menge", $"{menge:0.##}"),
            new("Von", entwurf.VonLagerOrt),
            new("Nach", entwurf.NachLagerOrt),
            new("Verfügbar am Quellort", verfuegbar.ToString())
        };
        // Too large a quantity does not reject the draft; it only adds a warning row. For example,
        // menge 5 with 3 available gives a draft plus the hint.
        if (menge > verfuegbar)
            zeilen.Add(new("⚠ Hinweis", $"Am Quellort sind nur {verfuegbar} verfügbar."));

        var id = _entwuerfe.Anlegen(new AnalyseKiEntwurf
        {
            Typ = AnalyseKiEntwurfTyp.Umbuchung,
            Titel = "Umbuchungs-Entwurf",
            Zusammenfassung = $"Umbuchung: {menge:0.##} × {produktName} von {entwurf.VonLagerOrt} nach {entwurf.NachLagerOrt}",
            Zeilen = zeilen,
            Umbuchung = entwurf
        });
        return EntwurfErgebnis(id);
    }
}
