using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Die Zählregeln der Inventur. Bewusst ohne Oberfläche und ohne Datenbank, damit jeder Zweig einzeln belegbar ist.
/// </summary>
public static class InventurZaehlRegeln
{
    /// <summary>
    /// Eine Position gilt als gezählt, wenn `Gezaehlt` gesetzt ist und eine `IstMenge` vorliegt.
    /// </summary>
    public static bool IstGezaehlt(InventurPosition? position) =>
        position is not null && position.IstMenge.HasValue && position.Gezaehlt;

    /// <summary>
    /// `Gezaehlt` und das Vorhandensein einer `IstMenge` passen nicht zusammen. Nur eine Abfrage, die den Bestand nicht verändert.
    /// </summary>
    public static bool IstWidersprüchlich(InventurPosition? position) =>
        position is not null && position.Gezaehlt != position.IstMenge.HasValue;

    /// <summary>
    /// `null`, solange nichts gezählt ist — keine `0`, die aussähe wie „gezählt, passt".
    /// </summary>
    public static int? Differenz(InventurPosition? position) =>
        position?.IstMenge is { } ist ? ist - position.SollMenge : null;

    /// <summary>
    /// Positive means more was counted than expected. Example: target 10, counted 7 gives -3.
    /// </summary>
    public static int Differenz(int sollMenge, int istMenge) => istMenge - sollMenge;

    /// <summary>
    /// Ein Grund ist nötig, sobald Soll und Ist voneinander abweichen.
    /// </summary>
    public static bool BrauchtGrund(int differenz) => differenz != 0;

    public static bool BrauchtKommentar(InventurAbweichungsGrund grund) => grund == InventurAbweichungsGrund.SonstigeAbweichung;

    /// <summary>
    /// Prüft eine Zählung, bevor sie übernommen wird. Die Abweichung steht IMMER im Ergebnis — auch, wenn ein Pflichtfeld fehlt, damit die Oberfläche sie anzeigen kann, während sie
    /// um den Grund bittet.
    ///
    /// `grundJetztPflicht` schaltet die Pflicht zum Grund bei einer Abweichung ein; ohne sie wird nur der Kommentar bei „Sonstige Abweichung" verlangt.
    /// </summary>
    public static InventurZaehlErgebnis PruefeZaehlung(int sollMenge, int istMenge, InventurAbweichungsGrund? grund, string? kommentar, bool grundJetztPflicht = false)
    {
        // The zero passed here is a placeholder difference, since no difference is computed for an
        // invalid count.
        if (istMenge < 0)
            return InventurZaehlErgebnis.Fehlt("Die gezählte Menge darf nicht negativ sein.", 0);

        var differenz = Differenz(sollMenge, istMenge);
        if (grundJetztPflicht && BrauchtGrund(differenz) && !grund.HasValue)
            return InventurZaehlErgebnis.Fehlt("Bei einer Abweichung muss ein Grund angegeben werden.", differenz);
        // The comment requirement applies even when a reason is not mandatory and even when there
        // is no difference.
        if (grund is { } gesetzt && BrauchtKommentar(gesetzt) && string.IsNullOrWhiteSpace(kommentar))
            return InventurZaehlErgebnis.Fehlt("Bei „Sonstige Abweichung\" ist ein Kommentar erforderlich.", differenz);

        return InventurZaehlErgebnis.Ok(differenz);
    }

    /// <summary>
    /// Überschreibt eine vorhandene Zählung nie still: der erste Zähler bleibt in `ErsteIstMenge`, wer ihn überschrieben hat, mit Zeit und Grund — rekonstruierbar.
    ///
    /// Als Überschreiben zählt, was den Ergebnisstand ändert — Menge ODER Benutzer. Auch wenn ein anderer Benutzer dieselbe Menge meldet, wird er als Zähler übernommen.
    ///
    /// Der Name wird getrimmt und ohne Groß-/Kleinschreibung verglichen; `"max "` und `"max"` sind derselbe Zähler.
    /// </summary>
    public static void UebernehmeZaehlung(InventurPosition position, int istMenge, InventurAbweichungsGrund? grund, string? kommentar,
        Guid benutzerId, string benutzerName, DateTime zeitpunktUtc)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));

        // Evaluated before any field is written; the first-count snapshot depends on the state
        // before this call.
        var wardGezaehlt = IstGezaehlt(position);
        var neu = (benutzerName ?? "").Trim();
        var alt = (position.GezaehltVonName ?? "").Trim();
        // A changed id OR a changed name counts as a different counter, so the same user with a
        // renamed account is treated as a new counter.
        var geaendert = position.GezaehltVon != benutzerId || !string.Equals(neu, alt, StringComparison.OrdinalIgnoreCase);
        // Example: counted 5 by the same user, now 5 again: nothing changes, so time and counter
        // stay as they were.
        var standGeaendert = !wardGezaehlt || istMenge != position.IstMenge || geaendert;
        // The first count is saved only once; later overwrites keep the original first counter
        // rather than the previous one.
        if (wardGezaehlt && standGeaendert && position.ErsteIstMenge is null)
        {
            position.ErsteIstMenge = position.IstMenge;
            position.ErsteGezaehltVon = position.GezaehltVon;
            position.ErsteGezaehltVonName = position.GezaehltVonName;
            position.ErsteGezaehltAm = position.GezaehltAm;
        }

        // Eine geforderte Nachzählung ist mit dieser Zählung erledigt.
        if (position.NachzaehlungErforderlich)
            position.NachzaehlungErledigt = true;

        position.IstMenge = istMenge;
        // Recomputed on every count, even when the state is unchanged, so it always matches the
        // current target.
        position.Abweichung = Differenz(position.SollMenge, istMenge);
        position.Gezaehlt = true;
        if (standGeaendert)
        {
            position.GezaehltAm = zeitpunktUtc;
            position.GezaehltVon = benutzerId;
            position.GezaehltVonName = benutzerName ?? "";
        }

        // Eine erneute Zählung OHNE Grund behält einen bereits vorhandenen Grund.
        if (grund.HasValue)
            position.AbweichungsGrund = grund;
        // Ohne Abweichung wird auch kein Grund mehr gebraucht.
        else if (position.Abweichung == 0) position.AbweichungsGrund = null;

        // Null keeps an existing comment; an empty string deliberately clears it.
        if (kommentar is not null)
            position.Kommentar = kommentar;
    }

    /// <summary>
    /// Räumt eine Zählung wieder weg. Verweigert die gebuchte Position; die gehört der Abstimmung.
    /// </summary>
    public static void VerwerfeZaehlung(InventurPosition position)
    {
        if (position is null) throw new ArgumentNullException(nameof(position));
        // Refused before any field is cleared, so a booked position stays fully intact.
        if (position.BestandKorrigiert) throw new InvalidOperationException("Eine bereits gebuchte Position kann nicht zurückgesetzt werden.");

        position.IstMenge = null;
        position.Abweichung = null;
        position.Gezaehlt = false;
        position.GezaehltAm = null;
        position.GezaehltVon = null;
        // Names are reset to an empty string rather than null, as in UebernehmeZaehlung.
        position.GezaehltVonName = "";
        position.AbweichungsGrund = null;
        position.ErsteIstMenge = null;
        position.ErsteGezaehltVon = null;
        position.ErsteGezaehltVonName = "";
        position.ErsteGezaehltAm = null;
        // Eine mit der verworfenen Zählung erledigte Nachzählung gilt nicht mehr als erledigt.
        position.NachzaehlungErledigt = false;
    }
}
