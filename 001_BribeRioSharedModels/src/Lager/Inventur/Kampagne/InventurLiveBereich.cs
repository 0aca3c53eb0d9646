namespace BribeRio.SharedModels.Lager.Inventur.Kampagne;

/// <summary>
/// Alter der letzten Bearbeitung: „gerade eben“, in Sekunden oder in Minuten.
/// </summary>
public readonly record struct InventurLiveAlter(
    bool Aktiv,
    bool GeradeEben,
    bool AlsSekunden,
    int Wert);

/// <summary>
/// Was der Live-Bereich zeigt: die letzte Bearbeitung je Regal und den Zeitpunkt des Stands.
/// </summary>
public sealed record InventurLiveAnsicht(
    bool Verfuegbar,
    IReadOnlyDictionary<InventurRegalSchluessel, DateTime?> ZuletztJeRegal,
    DateTime StandUtc)
{
    /// <summary>
    /// A single shared instance with an empty map and DateTime.MinValue as its stand, used when no
    /// live data can be shown.
    /// </summary>
    public static readonly InventurLiveAnsicht NichtVerfuegbar = new(
        false,
        new Dictionary<InventurRegalSchluessel, DateTime?>(),
        DateTime.MinValue);
}

/// <summary>
/// Rechnet die Artikel-Letztbearbeitung in einen Live-Stand um.
/// Die Zeit liegt in jeder Bestimmung als Argument: Sonst liesse sie sich
/// nicht ohne Warten pruefen.
/// </summary>
public static class InventurLiveBereich
{
    /// <summary>Wie lange eine Bearbeitung als aktiv gilt.</summary>
    public static readonly TimeSpan AktivFenster = TimeSpan.FromMinutes(3);

    /// <summary>Bis hierhin zählt der Wert als „gerade eben“.</summary>
    public const int GeradeEbenSekunden = 10;

    /// <summary>
    /// Aktiv, wo die letzte Bearbeitung innerhalb des Fensters liegt. Fehlt sie
    /// ganz oder liegt sie ausserhalb des Fensters, ist das Regal nicht aktiv.
    /// </summary>
    public static bool IstAktiv(DateTime? zuletztUtc, DateTime jetztUtc)
        => Alter(zuletztUtc, jetztUtc).Aktiv;

    /// <summary>
    /// Returns default (Aktiv false, Wert 0) when the timestamp is missing or older than
    /// AktivFenster.
    /// </summary>
    public static InventurLiveAlter Alter(DateTime? zuletztUtc, DateTime jetztUtc)
    {
        if (zuletztUtc is not { } wert)
        {
            return default;
        }

        // Unspecified times are taken as UTC and local times are converted, so mixed kinds compare
        // correctly.
        var delta = AlsUtc(jetztUtc) - AlsUtc(wert);
        // A timestamp slightly in the future, for example from clock skew, counts as age zero and
        // shows as "gerade eben".
        if (delta < TimeSpan.Zero)
        {
            delta = TimeSpan.Zero;
        }
        // The comparison is strict, so exactly three minutes still counts as active.
        if (delta > AktivFenster)
        {
            return default;
        }

        if (delta.TotalSeconds < GeradeEbenSekunden)
        {
            return new InventurLiveAlter(true, true, true, 0);
        }
        if (delta.TotalSeconds < 60)
        {
            // Whole seconds, truncated: 42.9 s gives 42. Ages from 10 to 59 s land here.
            return new InventurLiveAlter(true, false, true, (int)delta.TotalSeconds);
        }
        // Minutes, rounded half away from zero: 89 s gives 1, 90 s gives 2. The largest value is
        // 3.
        return new InventurLiveAlter(
            true, false, false, (int)Math.Round(delta.TotalMinutes, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Der jüngste Zeitpunkt der aktuell freigegebenen Sitzung je belegtem Regal.
    /// </summary>
    public static IReadOnlyDictionary<InventurRegalSchluessel, DateTime?> JeRegal(
        IEnumerable<InventurKampagnenPlatzStand> plaetze,
        IReadOnlyDictionary<int, DateTime?>? jeSitzung)
    {
        var ergebnis = new Dictionary<InventurRegalSchluessel, DateTime?>();
        foreach (var platz in plaetze ?? Enumerable.Empty<InventurKampagnenPlatzStand>())
        {
            // Every shelf gets an entry, even one without a released session, so callers can tell
            // "known but idle" from "unknown".
            if (!ergebnis.ContainsKey(platz.Regal))
            {
                ergebnis[platz.Regal] = null;
            }
            if (!platz.IstFreigegeben)
            {
                continue;
            }
            // A missing map, a missing session or a null time leaves the shelf unchanged.
            if (jeSitzung == null ||
                !jeSitzung.TryGetValue(platz.AktuelleSitzung.Id, out var moment) || moment == null)
            {
                continue;
            }
            // Keeps the newest time. An equal time leaves the existing entry in place.
            if (ergebnis[platz.Regal] is { } bisher && moment.Value <= bisher)
            {
                continue;
            }
            ergebnis[platz.Regal] = moment;
        }
        return ergebnis;
    }

    /// <summary>
    /// Shelves absent from the map count as inactive. A null list or null map gives 0.
    /// </summary>
    public static int AktiveRegale(
        IEnumerable<InventurRegalSchluessel> regale,
        IReadOnlyDictionary<InventurRegalSchluessel, DateTime?> zuletztJeRegal,
        DateTime jetztUtc)
        => (regale ?? Enumerable.Empty<InventurRegalSchluessel>())
            .Count(r => zuletztJeRegal != null
                && zuletztJeRegal.TryGetValue(r, out var wert)
                && IstAktiv(wert, jetztUtc));

    /// <summary>Der jüngste Artikel-Stand unter den aktiven Regalen – der „Stand von“.</summary>
    public static DateTime? JuengsteAktive(
        IEnumerable<InventurRegalSchluessel> regale,
        IReadOnlyDictionary<InventurRegalSchluessel, DateTime?> zuletztJeRegal,
        DateTime jetztUtc)
    {
        // Stays null when no listed shelf is active.
        DateTime? laengste = null;
        foreach (var r in regale ?? Enumerable.Empty<InventurRegalSchluessel>())
        {
            if (zuletztJeRegal == null ||
                !zuletztJeRegal.TryGetValue(r, out var wert) || wert == null)
            {
                continue;
            }
            if (!IstAktiv(wert, jetztUtc))
            {
                continue;
            }
            if (laengste == null || wert.Value > laengste.Value)
            {
                laengste = wert;
            }
        }
        return laengste;
    }

    /// <summary>UTC-Vergleich bevorzugen – DateTimeKind-Mix beim Vergleichen ist eine
    /// häufige Fehlerquelle.</summary>
    private static DateTime AlsUtc(DateTime wert) => wert.Kind switch
    {
        DateTimeKind.Utc => wert,
        DateTimeKind.Local => wert.ToUniversalTime(),
        _ => DateTime.SpecifyKind(wert, DateTimeKind.Utc),
    };
}
