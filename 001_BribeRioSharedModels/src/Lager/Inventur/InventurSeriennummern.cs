/*
 * Keeps an inventory item's serial numbers as a JSON array of strings and merges edits that
 * overlap in time. Every public entry point parses through Nummern and Pruefen, so input is
 * trimmed, checked and deduplicated without regard to case before it is used. Abgleichen merges
 * the user's edit against the stored state and the state the edit started from. The Fortschreiben
 * methods carry pending additions and removals forward across saves, and OperationenBestaetigen
 * drops queued actions once their ids are acknowledged.
 */
using System.Text.Json;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Seriennummernlisten einer Inventurposition als JSON-Array: Prüfung, Umwandlung in Text,
/// Abgleich gleichzeitiger Änderungen und offene Hinzufüge- und Entfernaktionen.
/// Seriennummern werden ohne Beachtung der Groß-/Kleinschreibung verglichen.
/// </summary>
public static class InventurSeriennummern
{
    public const int MaximaleLaenge = 256;
    public const int MaximaleAnzahl = 10000;
    /// <summary>
    /// Applies only to the lists of pending actions, so they may hold more entries than a stored
    /// serial-number list.
    /// </summary>
    private const int MaximaleOffeneAktionen = 100000;

    /// <summary>
    /// Shared by every set, Except, Union and dictionary here, so "ab1" and "AB1" count as the same
    /// serial number.
    /// </summary>
    private static readonly StringComparer Vergleich = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// An active string may still be the empty array "[]", so callers check Nummern(...).Count when
    /// they need to know a list is empty.
    /// </summary>
    public static bool IstAktiv(string json) => !string.IsNullOrWhiteSpace(json);

    public static int Anzahl(string json) => Nummern(json).Count;

    public static string AlsText(string json) => string.Join(Environment.NewLine, Nummern(json));

    public static string AusText(string text)
    {
        // Lines may end in CR, LF or both; blank and whitespace-only lines are dropped before
        // Pruefen runs.
        var zeilen = (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim())
            .Where(n => n.Length > 0);
        return JsonSerializer.Serialize(Pruefen(zeilen));
    }

    public static string Normalisieren(string json)
    {
        if (!IstAktiv(json))
        {
            return "";
        }

        return JsonSerializer.Serialize(Nummern(json));
    }

    public static IReadOnlyList<string> Nummern(string json, int maximaleAnzahl = MaximaleAnzahl)
    {
        if (!IstAktiv(json))
        {
            return Array.Empty<string>();
        }

        // Rejects oversized input before deserialising, with the limit scaled to the allowed
        // count; for the pending-action limit this check is far looser.
        if (json.Length > 1546 * maximaleAnzahl)
        {
            throw new ArgumentException("Die Seriennummernliste ist zu lang.");
        }

        try
        {
            var liste = JsonSerializer.Deserialize<List<string>>(json)
                ?? throw new ArgumentException("Eine Seriennummernliste muss ein JSON-Array sein.");
            // A JSON null literal deserialises to null and fails as a non-array; other parse
            // errors become ArgumentException with the JsonException as inner exception.
            return Pruefen(liste, maximaleAnzahl);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("Die Seriennummernliste ist ungültig.", nameof(json), ex);
        }
    }

    private static List<string> Pruefen(IEnumerable<string> eingaben, int maximaleAnzahl = MaximaleAnzahl)
    {
        var ergebnis = new List<string>();
        var gesehen = new HashSet<string>(Vergleich);
        foreach (var eingabe in eingaben)
        {
            var nummer = eingabe?.Trim() ?? "";
            // Control characters include CR and LF, so a single entry can never span lines in
            // AlsText.
            if (nummer.Length == 0 || nummer.Length > MaximaleLaenge || nummer.Any(char.IsControl))
            {
                throw new ArgumentException(
                    $"Eine Seriennummer muss 1 bis {MaximaleLaenge} Zeichen ohne Zeilenumbrüche enthalten.");
            }

            if (!gesehen.Add(nummer))
            {
                throw new ArgumentException("Die Seriennummer „" + nummer + "“ wurde bereits erfasst.");
            }

            ergebnis.Add(nummer);
            // The check runs after the add, so exactly maximaleAnzahl entries are allowed and the
            // next one throws.
            if (ergebnis.Count > maximaleAnzahl)
            {
                throw new ArgumentException(
                    $"Die Grenze von {maximaleAnzahl} Seriennummern ist erreicht. Bitte den Abgleich abschließen.");
            }
        }

        return ergebnis;
    }

    public static string Abgleichen(string aktuell, string basis, string eingabe,
        string entferntJson = null, string hinzuJson = null)
    {
        // Normalising makes equal lists produce equal strings, so the ordinal string comparison
        // below can find "no change".
        aktuell = Normalisieren(aktuell);
        basis = Normalisieren(basis);
        eingabe = Normalisieren(eingabe);

        var offenHinzu = Nummern(hinzuJson, MaximaleOffeneAktionen);
        // Serial numbers whose removal is still pending are dropped from both current and base
        // first, so they count as neither present nor edited.
        var entfernt = new HashSet<string>(Nummern(entferntJson, MaximaleOffeneAktionen), Vergleich);
        if (entfernt.Count > 0)
        {
            if (IstAktiv(aktuell))
            {
                aktuell = JsonSerializer.Serialize(Nummern(aktuell).Where(n => !entfernt.Contains(n)));
            }

            if (IstAktiv(basis))
            {
                basis = JsonSerializer.Serialize(Nummern(basis).Where(n => !entfernt.Contains(n)));
            }
        }

        if (aktuell == eingabe)
        {
            return aktuell;
        }

        // An empty edit clears the list, but only if the stored state still equals the base;
        // otherwise someone else changed it meanwhile.
        if (!IstAktiv(eingabe))
        {
            if (Nummern(aktuell).Count == 0 && Nummern(basis).Count == 0)
            {
                return "";
            }

            if (aktuell != basis)
            {
                throw Konflikt();
            }

            return "";
        }

        // The list was emptied in storage while this edit started from a non-empty base.
        if (!IstAktiv(aktuell) && IstAktiv(basis))
        {
            throw Konflikt();
        }

        var ursprung = new HashSet<string>(Nummern(basis), Vergleich);
        var eingegeben = Nummern(eingabe);
        // Example: base [A,B], edit [B,C], current [A,B,D] gives deleted {A}, kept [B,D], then C
        // appended: [B,D,C].
        var geloescht = new HashSet<string>(ursprung.Except(eingegeben, Vergleich), Vergleich);
        var ergebnis = Nummern(aktuell).Where(n => !geloescht.Contains(n)).ToList();
        var vorhanden = new HashSet<string>(ergebnis, Vergleich);
        // Additions are the edit's new numbers plus pending additions; vorhanden skips numbers
        // already present in current.
        foreach (var nummer in eingegeben.Where(n => !ursprung.Contains(n)).Union(offenHinzu, Vergleich))
        {
            if (vorhanden.Add(nummer))
            {
                ergebnis.Add(nummer);
            }
        }

        return JsonSerializer.Serialize(Pruefen(ergebnis));
    }

    public static string EntfernungenFortschreiben(string bisher, string basis, string eingabe)
    {
        var ursprung = Nummern(basis);
        var eingegeben = Nummern(eingabe);
        // A number removed earlier and added again in this edit is taken off the removal list.
        // Example: previous [X,Y], base [A,B], edit [B,X] gives [Y,A].
        var neuHinzu = new HashSet<string>(eingegeben.Except(ursprung, Vergleich), Vergleich);
        var entfernungen = Nummern(bisher)
            .Where(n => !neuHinzu.Contains(n))
            .Union(ursprung.Except(eingegeben, Vergleich), Vergleich);
        return JsonSerializer.Serialize(Pruefen(entfernungen));
    }

    public static (string, string) AenderungenFortschreiben(string bisherHinzu, string bisherEntfernt,
        string basis, string eingabe, string explizitHinzu = null, string explizitEntfernt = null)
    {
        var ursprung = Nummern(basis);
        var eingegeben = Nummern(eingabe);
        var hinzu = eingegeben.Except(ursprung, Vergleich).Union(Nummern(explizitHinzu), Vergleich).ToList();
        var entfernt = ursprung.Except(eingegeben, Vergleich).Union(Nummern(explizitEntfernt), Vergleich).ToList();
        // A number may not be both added and removed, and an explicit addition must also appear in
        // the edited list.
        if (hinzu.Intersect(entfernt, Vergleich).Any() || hinzu.Except(eingegeben, Vergleich).Any())
        {
            throw new ArgumentException("Die Seriennummernänderung ist widersprüchlich.");
        }

        // A new removal cancels a pending addition of the same number, and a new addition cancels
        // a pending removal, so each number ends up in at most one list.
        var alleHinzu = Nummern(bisherHinzu, MaximaleOffeneAktionen)
            .Except(entfernt, Vergleich)
            .Union(hinzu, Vergleich);
        var alleEntfernt = Nummern(bisherEntfernt, MaximaleOffeneAktionen)
            .Except(hinzu, Vergleich)
            .Union(entfernt, Vergleich);
        return (JsonSerializer.Serialize(Pruefen(alleHinzu, MaximaleOffeneAktionen)),
            JsonSerializer.Serialize(Pruefen(alleEntfernt, MaximaleOffeneAktionen)));
    }

    private static InvalidOperationException Konflikt()
    {
        return new InvalidOperationException(
            "Die Seriennummernerfassung wurde zwischenzeitlich geändert. Bitte den aktuellen Stand prüfen und erneut speichern.");
    }

    private static List<Operation> Operationen(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<Operation>();
        }

        try
        {
            var operationen = JsonSerializer.Deserialize<List<Operation>>(json)
                ?? throw new ArgumentException("Ungültige Seriennummernaktionen.");
            Pruefen(operationen.Select(o => o.Nummer), MaximaleOffeneAktionen);
            if (operationen.Any(o => o.Id == Guid.Empty))
            {
                throw new ArgumentException("Ungültige Seriennummernaktion.");
            }

            return operationen;
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("Ungültige Seriennummernaktionen.", nameof(json), ex);
        }
    }

    public static string OperationenFortschreiben(string bisher, string basis, string eingabe,
        string hinzu = null, string entfernt = null)
    {
        // Passing empty histories yields only this save's delta; earlier actions are merged per
        // number via the dictionary below.
        var aenderungen = AenderungenFortschreiben("", "", basis, eingabe, hinzu, entfernt);
        var nachNummer = Operationen(bisher).ToDictionary(o => o.Nummer, Vergleich);
        foreach (var nummer in Nummern(aenderungen.Item1))
        {
            // Each new action gets a fresh id, replacing any earlier action for that number, so an
            // acknowledgement of the old id no longer clears it.
            nachNummer[nummer] = new Operation(nummer, Guid.NewGuid(), false);
        }

        foreach (var nummer in Nummern(aenderungen.Item2))
        {
            nachNummer[nummer] = new Operation(nummer, Guid.NewGuid(), true);
        }

        Pruefen(nachNummer.Keys, MaximaleOffeneAktionen);
        return JsonSerializer.Serialize(nachNummer.Values);
    }

    public static string OperationenNummern(string json, bool entfernt)
    {
        return JsonSerializer.Serialize(Operationen(json)
            .Where(o => o.Entfernt == entfernt)
            .Select(o => o.Nummer));
    }

    public static string OperationenBestaetigen(string aktuell, string quittiert)
    {
        // Matching is by id, not number, so an action re-queued after the acknowledged snapshot
        // stays pending.
        var ids = Operationen(quittiert).Select(o => o.Id).ToHashSet();
        return JsonSerializer.Serialize(Operationen(aktuell).Where(o => !ids.Contains(o.Id)));
    }

    /// <summary>
    /// Nummer is the serial number, Id identifies this action for acknowledgement and must not be
    /// Guid.Empty, and Entfernt marks a removal rather than an addition.
    /// </summary>
    public sealed record Operation(string Nummer, Guid Id, bool Entfernt);
}
