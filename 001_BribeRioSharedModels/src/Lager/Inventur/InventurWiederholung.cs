using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Entscheidung, ob ein fehlgeschlagener Zugriff erneut versucht wird, und nach welcher Pause.</summary>
public sealed record WiederholPlan(bool Wiederholen, TimeSpan Wartezeit, string Grund)
{
    public static WiederholPlan Nein(string grund) => new(false, TimeSpan.Zero, grund);
}

/// <summary>
/// Rechnet die Wiederholung einer Anfrage an den Server, ohne selbst eine zu stellen.
///
/// <para>Wiederholt wird <b>nur</b>, was wiederholsicher ist und vorübergehend fehlschlug.
/// Was der Server <i>absichtlich</i> ablehnt (etwa 401, 403, 404, 409) bleibt beim ersten Mal stehen:
/// diese Antwort zurückzuhalten, verzögert nur die Meldung, die der Zähler verstehen muss.</para>
/// </summary>
public static class InventurWiederholung
{
    /// <summary>Wie oft ein Zugriff insgesamt versucht wird.</summary>
    public const int Versuche = 3;

    /// <summary>Ob der Fehler vorübergehend sein kann, ein weiterer Versuch also Aussicht hat.</summary>
    public static bool IstVoruebergehend(int? statusCode) => statusCode switch
    {
        // Keine Antwort des Servers, etwa ein Aussetzer im Netz.
        null => true,
        // 408 Request Timeout, 429 Too Many Requests.
        408 or 429 => true,
        // Alles, was der Server selbst verursacht hat.
        >= 500 => true,
        // 401/403/404/409/400: der Server hat geantwortet; die Antwort ändert sich nicht durch Warten.
        _ => false
    };

    /// <summary>Wartezeit vor Versuch <paramref name="versuchNr"/> (der erste zählt als 1) — kurz, weil ein Zähler wartet.</summary>
    public static TimeSpan Wartezeit(int versuchNr) => versuchNr switch
    {
        <= 1 => TimeSpan.FromMilliseconds(500),
        _ => TimeSpan.FromSeconds(2)
    };

    /// <summary>Plan für einen fehlgeschlagenen Versuch.</summary>
    public static WiederholPlan Plane(int versuchNr, int? statusCode, bool wiederholsicher)
    {
        // The order matters: a step that is not safe to repeat is never retried, not even after a
        // timeout. Only then do the status code and the attempt count decide.
        if (!wiederholsicher)
        {
            return WiederholPlan.Nein("Der Vorgang ist nicht wiederholsicher — ein zweiter Versuch könnte doppelt wirken.");
        }

        if (!IstVoruebergehend(statusCode))
        {
            // statusCode cannot be null here, because a missing response counts as transient.
            return WiederholPlan.Nein($"Der Server hat mit {statusCode} endgültig abgelehnt; eine Wiederholung ändert daran nichts.");
        }

        // versuchNr is the attempt that just failed, starting at 1. With Versuche = 3, attempts 1
        // and 2 are retried (pauses of 500 ms and 2 s) and attempt 3 ends it, so at most three
        // attempts are made.
        if (versuchNr >= Versuche)
        {
            return WiederholPlan.Nein($"Nach {Versuche} Versuchen aufgegeben.");
        }

        return new WiederholPlan(true, Wartezeit(versuchNr), $"Versuch {versuchNr} von {Versuche} fehlgeschlagen, es wird erneut versucht.");
    }
}

/// <summary>Ergebnis der Prüfungen vor dem Verbuchen — plus die errechnete Differenz.</summary>
public sealed record InventurZaehlErgebnis(bool IstGueltig, string? Fehler, int Differenz)
{
    public static InventurZaehlErgebnis Ok(int differenz) => new(true, null, differenz);

    public static InventurZaehlErgebnis Fehlt(string meldung, int differenz = 0) => new(false, meldung, differenz);
}

/// <summary>
/// Regeln für das Prüfen, Übernehmen und Zurücksetzen der Zählung einer Inventurposition.
/// Eine gezählte 0 ist eine Zählung; ungezählt ist eine Position nur ohne Ist-Menge.
/// </summary>
public static class InventurZaehlRegeln
{
    /// <summary>Ist die Position gezählt? Dafür braucht es eine Ist-Menge und ein gesetztes
    /// <c>Gezaehlt</c>.</summary>
    public static bool IstGezaehlt(InventurPosition? position) => position is { IstMenge: not null, Gezaehlt: true };

    /// <summary>Kennzeichnet eine Position, deren gemeldetes Ergebnis nicht in sich stimmt — "keine
    /// Zählung" und "Zählung ohne Menge" sind zwei Antworten.</summary>
    public static bool IstWidersprüchlich(InventurPosition? position)
        => position is not null && position.Gezaehlt != position.IstMenge.HasValue;

    /// <summary>Differenz Ist − Soll. Eine Position ohne Ist-Menge hat gar keine Differenz.</summary>
    public static int? Differenz(InventurPosition? position)
    {
        // A null position or a missing IstMenge gives null. A counted 0 is a real difference: Soll
        // 5, Ist 0 gives −5.
        if (position?.IstMenge is not int ist)
        {
            return null;
        }

        return ist - position.SollMenge;
    }

    /// <summary>Differenz aus Soll und Ist: Ist − Soll.</summary>
    public static int Differenz(int sollMenge, int istMenge) => istMenge - sollMenge;

    /// <summary>Eine Zählung braucht einen Grund, sobald eine Differenz vorliegt.</summary>
    public static bool BrauchtGrund(int differenz) => differenz != 0;

    public static bool BrauchtKommentar(InventurAbweichungsGrund grund)
        => grund == InventurAbweichungsGrund.SonstigeAbweichung;

    /// <summary>
    /// Prüfungen vor der Verbuchung; die erste, die greift, bestimmt das Ergebnis.
    /// </summary>
    public static InventurZaehlErgebnis PruefeZaehlung(
        int sollMenge,
        int istMenge,
        InventurAbweichungsGrund? grund,
        string? kommentar,
        bool grundJetztPflicht = false)
    {
        // A negative count is rejected before any difference is computed, so the result carries 0.
        if (istMenge < 0) return InventurZaehlErgebnis.Fehlt("Die gezählte Menge darf nicht negativ sein.");

        var differenz = Differenz(sollMenge, istMenge);
        // Without grundJetztPflicht, a missing reason is accepted. Soll 10, Ist 7 gives −3, which
        // needs a reason only when the flag is set.
        if (grundJetztPflicht && BrauchtGrund(differenz) && grund is null)
            return InventurZaehlErgebnis.Fehlt("Bei einer Abweichung muss ein Grund angegeben werden.", differenz);

        // "Sonstige Abweichung" needs a comment even when the difference is 0.
        if (grund is InventurAbweichungsGrund g && BrauchtKommentar(g) && string.IsNullOrWhiteSpace(kommentar))
            return InventurZaehlErgebnis.Fehlt("Bei „Sonstige Abweichung\" ist ein Kommentar erforderlich.", differenz);

        return InventurZaehlErgebnis.Ok(differenz);
    }

    /// <summary>
    /// Übernimmt eine Zählung in die Position. Ändert sich an einer bereits gezählten Position
    /// Menge oder Erfasser, wird zuvor die Ersterfassung festgehalten, sofern sie noch leer ist.
    /// Zeitpunkt und Erfasser werden nur bei einer solchen Änderung neu gesetzt.
    /// </summary>
    public static void UebernehmeZaehlung(
        InventurPosition position,
        int istMenge,
        InventurAbweichungsGrund? grund,
        string? kommentar,
        Guid benutzerId,
        string benutzerName,
        DateTime zeitpunktUtc)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));

        var warGezaehlt = IstGezaehlt(position);
        // Null counts as empty, and case and surrounding spaces are ignored. Retyping the same
        // name differently therefore changes nothing.
        var nameGeaendert = !string.Equals(
            (benutzerName ?? "").Trim(), (position.GezaehltVonName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        var erfasserGeaendert = benutzerId != position.GezaehltVon || nameGeaendert;
        // An uncounted position always counts as changed, so the first count sets time and
        // counter.
        var mengeGeaendert = !warGezaehlt || istMenge != position.IstMenge;

        // Only the first count is preserved. Once ErsteIstMenge is set, later recounts never
        // overwrite the Erste* fields.
        if (warGezaehlt && (mengeGeaendert || erfasserGeaendert) && position.ErsteIstMenge is null)
        {
            position.ErsteIstMenge = position.IstMenge;
            position.ErsteGezaehltVon = position.GezaehltVon;
            position.ErsteGezaehltVonName = position.GezaehltVonName;
            position.ErsteGezaehltAm = position.GezaehltAm;
        }

        // Eine neue Zählung erledigt eine angeforderte Nachzählung.
        if (position.NachzaehlungErforderlich) position.NachzaehlungErledigt = true;

        position.IstMenge = istMenge;
        // Recomputed from the stored SollMenge on every count.
        position.Abweichung = Differenz(position.SollMenge, istMenge);
        position.Gezaehlt = true;
        // Re-entering the same quantity as the same user keeps the original time and counter.
        if (mengeGeaendert || erfasserGeaendert)
        {
            position.GezaehltAm = zeitpunktUtc;
            position.GezaehltVon = benutzerId;
            position.GezaehltVonName = benutzerName ?? "";
        }

        // Ohne neuen Grund bleibt der bisherige stehen — außer die Differenz ist jetzt 0,
        // dann ist er hinfällig. Der Kommentar wird nur überschrieben, wenn einer kommt.
        if (grund is InventurAbweichungsGrund g) position.AbweichungsGrund = g;
        else if (position.Abweichung == 0) position.AbweichungsGrund = null;
        // An empty string does replace the comment; only null keeps the old one.
        if (kommentar is not null) position.Kommentar = kommentar;
    }

    /// <summary>Korrekturgrund nachtragen, ohne neu zu zählen.</summary>
    public static void UebernehmeBegruendung(InventurPosition position, InventurAbweichungsGrund? grund, string? kommentar)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));
        // Unlike UebernehmeZaehlung, a null grund here removes the stored reason.
        position.AbweichungsGrund = grund;
        if (kommentar is not null) position.Kommentar = kommentar;
    }

    /// <summary>Setzt eine Position auf ungezählt zurück. Verbuchte Positionen lassen sich nicht
    /// zurücksetzen.</summary>
    public static void VerwerfeZaehlung(InventurPosition position)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));
        // The check comes before any field is changed, so a rejected call leaves the position
        // untouched.
        if (position.BestandKorrigiert)
            throw new InvalidOperationException("Eine bereits gebuchte Position kann nicht zurückgesetzt werden.");

        // Vollständiger Rücksprung:
        // keine Vorbelegung, sondern ungezählt, ohne Differenz, Ersterfassung und Grund.
        position.IstMenge = null;
        position.Abweichung = null;
        position.Gezaehlt = false;
        position.GezaehltAm = null;
        position.GezaehltVon = null;
        position.GezaehltVonName = "";
        position.AbweichungsGrund = null;
        position.ErsteIstMenge = null;
        position.ErsteGezaehltVon = null;
        position.ErsteGezaehltVonName = "";
        position.ErsteGezaehltAm = null;
        // NachzaehlungErforderlich stays as it is, so a requested recount is open again after the
        // reset.
        position.NachzaehlungErledigt = false;
    }
}
