/*
 * Builds drafts from JSON tool arguments. One method turns a title, a date and an optional time
 * and duration into an appointment or task draft. The other resolves source and target storage
 * locations by name into a stock-transfer draft. Both methods first return an error text through
 * Fehler when drafts are disabled or a required parameter is missing or invalid. They then build a
 * domain draft and a display object with label/value rows and a one-line summary, pass it to
 * LegeEntwurfAnAsync and wrap the result with EntwurfErgebnis.
 */
using System.Globalization;
using System.Text.Json;
using BribeRio.SharedModels;

namespace BribeRio.Database.Analyse.Ki;

public sealed partial class AnalyseKiTools
{
    /// <summary>Termin/Aufgabe als Entwurf anlegen.</summary>
    private async Task<string> TerminAnlegenAsync(JsonElement args, bool istAufgabe, CancellationToken ct)
    {
        if (!EntwuerfeAktiv) return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");

        // A null title becomes an empty string and is trimmed, so a title made only of spaces
        // fails the next check.
        var titel = (TryString(args, "titel") ?? "").Trim();
        if (titel.Length == 0) return Fehler("Parameter 'titel' fehlt.");
        if (!TryDatum(args, "datum", out var tag))
            return Fehler("Parameter 'datum' fehlt/ungueltig (yyyy-MM-dd).");

        // Uhrzeit: HH:mm + Dauer in Minuten → lokaler Start/Ende; sonst ganztägig.
        var ganztags = false;
        DateTime start, ende;
        var uhrzeit = TryString(args, "uhrzeit");
        // The time is used only if TimeSpan.TryParse accepts it under the invariant culture; a
        // time that does not parse gives an all-day entry, not an error.
        if (!string.IsNullOrWhiteSpace(uhrzeit) &&
            TimeSpan.TryParse(uhrzeit, CultureInfo.InvariantCulture, out var t))
        {
            // tag.Date drops any time part of the parsed date before the time of day is added; for
            // example, "14:30" with a duration of 90 gives a start at 14:30 and an end at 16:00.
            start = tag.Date + t;
            // A missing duration defaults to 60 minutes, and any value is clamped to the range 5
            // to 1440, so 2 becomes 5 and 2000 becomes 1440; the end may fall on the next day.
            var dauer = Math.Clamp(TryIntOpt(args, "dauerMinuten") ?? 60, 5, 1440);
            ende = start.AddMinutes(dauer);
        }
        else
        {
            // An all-day entry runs from midnight of the day to midnight of the following day.
            ganztags = true;
            start = tag.Date;
            ende = tag.Date.AddDays(1);
        }

        int? kundeId = TryIntOpt(args, "kundeId");
        Kunde? kunde = null;
        // The customer is optional, but a given id must load a customer; otherwise no draft is
        // created.
        if (kundeId != null)
        {
            kunde = await _daten.KundeLadenAsync(kundeId.Value, ct);
            if (kunde == null) return Fehler($"Kunde {kundeId.Value} nicht gefunden.");
        }

        var entwurf = new AnalyseKiTerminEntwurf
        {
            IstAufgabe = istAufgabe,
            Titel = titel,
            Start = start,
            Ende = ende,
            Ganztaegig = ganztags,
            Beschreibung = TryString(args, "beschreibung") ?? "",
            Prioritaet = TryString(args, "prioritaet") ?? "normal",
            Verantwortlicher = TryString(args, "verantwortlicher"),
            KundeId = kundeId,
            DokumentId = TryIntOpt(args, "dokumentId"),
        };

        var typName = istAufgabe ? "Aufgabe" : "Termin";
        // A timed entry shows its date as "dd.MM.yyyy HH:mm–HH:mm"; an all-day appointment gets a
        // "(ganztägig)" suffix, while an all-day task shows only the date.
        var zeilen = new List<KeyValuePair<string, string>>
        {
            new("Titel", titel),
            new("Datum", ganztags
                ? $"{start:dd.MM.yyyy}{(istAufgabe ? "" : " (ganztägig)")}"
                : $"{start:dd.MM.yyyy HH:mm}–{ende:HH:mm}"),
            new("Priorität", entwurf.Prioritaet),
        };
        // Optional rows are appended only when a value is present, so the order is title, date,
        // priority, then responsible person, customer, document and description.
        if (!string.IsNullOrWhiteSpace(entwurf.Verantwortlicher))
            zeilen.Add(new("Verantwortlich", entwurf.Verantwortlicher));
        // Trim removes the stray space when the first or last name is empty.
        if (kunde != null) zeilen.Add(new("Kunde", $"{kunde.Vorname} {kunde.Nachname}".Trim()));
        if (entwurf.DokumentId.HasValue) zeilen.Add(new("Beleg", $"ID {entwurf.DokumentId.Value}"));
        if (entwurf.Beschreibung.Length > 0) zeilen.Add(new("Beschreibung", entwurf.Beschreibung));

        var anzeige = new AnalyseKiEntwurf
        {
            Typ = istAufgabe ? AnalyseKiEntwurfTyp.Aufgabe : AnalyseKiEntwurfTyp.Termin,
            Titel = $"{typName}-Entwurf",
            Zusammenfassung =
                $"{typName}: „{titel}“ am {start:dd.MM.yyyy}{(ganztags ? "" : $" um {start:HH:mm}")}",
            Zeilen = zeilen,
            Termin = entwurf,
        };
        return EntwurfErgebnis(await LegeEntwurfAnAsync(anzeige, ct));
    }

    /// <summary>Umbuchung: Entwurf (Lagerorte per Name aufloesen).</summary>
    private async Task<string> UmbuchungAsync(JsonElement args, CancellationToken ct)
    {
        if (!EntwuerfeAktiv) return Fehler("Entwurfs-Aktionen sind nicht verfuegbar.");
        // The storage permission is checked only after draft actions are known to be available.
        if (!_daten.Rechte.Lager) return Fehler("Keine Berechtigung fuer Lagerdaten.");
        if (!TryInt(args, "produktId", out var produktId))
            return Fehler("Parameter 'produktId' fehlt (id aus produkt_suchen).");
        var menge = TryDecimalOpt(args, "menge");
        // `is not > 0` is also true for null, so a missing amount and a zero or negative amount
        // get the same error.
        if (menge is not > 0) return Fehler("Parameter 'menge' fehlt oder ist <= 0.");
        var vonName = (TryString(args, "vonLager") ?? "").Trim();
        var nachName = (TryString(args, "nachLager") ?? "").Trim();
        if (vonName.Length == 0 || nachName.Length == 0)
            return Fehler("Parameter 'vonLager' und 'nachLager' (Lagerort-Namen) sind Pflicht.");

        var orte = await _daten.LagerOrteAsync(ct);
        // Location names match case-insensitively; if two locations share a name, the first one
        // found wins.
        var von = orte.FirstOrDefault(o => string.Equals(o.Name, vonName,
            StringComparison.OrdinalIgnoreCase));
        var nach = orte.FirstOrDefault(o => string.Equals(o.Name, nachName,
            StringComparison.OrdinalIgnoreCase));
        // The error lists every existing location name so the caller can retry with a valid one.
        if (von == null)
            return Fehler($"Lagerort '{vonName}' nicht gefunden. Vorhandene: {
                string.Join(", ", orte.Select(o => o.Name))}.");
        if (nach == null)
            return Fehler($"Lagerort '{nachName}' nicht gefunden. Vorhandene: {
                string.Join(", ", orte.Select(o => o.Name))}.");
        // Comparing ids also catches two differently cased names that resolve to the same
        // location.
        if (von.Id == nach.Id) return Fehler("Quell- und Ziel-Lagerort sind identisch.");

        var bestaende = await _daten.LagerbestaendeAsync(ct);
        var bestand = bestaende.FirstOrDefault(b => b.ProduktId == produktId && b.LagerOrtId == von.Id);
        // The product name falls back first to any stock row of the product, then to "Artikel-ID
        // n" when the product has no stock rows at all.
        var produktName = bestand?.Produkt?.Bezeichnung
            ?? bestaende.FirstOrDefault(b => b.ProduktId == produktId)?.Produkt?.Bezeichnung
            ?? $"Artikel-ID {produktId}";
        // With no stock row at the source location, the available quantity counts as 0.
        var verfuegbar = bestand?.Verfuegbar ?? 0;

        var entwurf = new AnalyseKiUmbuchungEntwurf
        {
            ProduktId = produktId,
            ProduktName = produktName,
            Menge = menge.Value,
            VonLagerOrtId = von.Id,
            VonLagerOrt = von.Name ?? vonName,
            NachLagerOrtId = nach.Id,
            NachLagerOrt = nach.Name ?? nachName,
        };

        var zeilen = new List<KeyValuePair<string, string>>
        {
            new("Artikel", produktName),
            new("Menge", $"{menge.Value:0.##}"),
            new("Von", entwurf.VonLagerOrt),
            new("Nach", entwurf.NachLagerOrt),
            new("Verfügbar am Quellort", verfuegbar.ToString()),
        };
        // A shortage does not block the draft; it only adds a warning row, for example an amount
        // of 12 with 5 available adds "nur 5 verfügbar".
        if (verfuegbar < menge.Value)
            zeilen.Add(new("⚠ Hinweis", $"Am Quellort sind nur {verfuegbar} verfügbar."));

        var anzeige = new AnalyseKiEntwurf
        {
            Typ = AnalyseKiEntwurfTyp.Umbuchung,
            Titel = "Umbuchungs-Entwurf",
            Zusammenfassung =
                $"Umbuchung: {menge.Value:0.##} × {produktName} von {entwurf.VonLagerOrt} nach {entwurf.NachLagerOrt}",
            Zeilen = zeilen,
            Umbuchung = entwurf,
        };
        return EntwurfErgebnis(await LegeEntwurfAnAsync(anzeige, ct));
    }
}
