using BribeRio.SharedModels.Forderungsanalyse;

namespace BribeRio.SharedModels.Mahnwesen;

/// <summary>
/// Der aktuelle Stand der Zurückstellung einer Rechnung: bis wann, mit welcher Notiz, von wem und wann,
/// samt aller wirksamen Vermerke der Rechnung.
/// </summary>
public sealed record MahnRueckstellungStand(
    int RechnungId,
    DateTime Bis,
    string? Notiz,
    string? Von,
    DateTime? Am,
    IReadOnlyList<ForderungVermerk> Vermerke);

/// <summary>
/// Die Zurückstellung einer Rechnung — als reine Funktion über den Vermerken.
/// </summary>
public static class MahnRueckstellung
{
    /// <summary>
    /// Ob ein Vermerk die Mahnung <b>wirklich</b> zurückstellt: eine bestätigte Wiedervorlage mit Datum
    /// zu einer Rechnung.
    /// </summary>
    public static bool IstWirksam(ForderungVermerk? v)
        => v is not null
            && v.RechnungId is > 0
            && v.Datum.HasValue
            && string.Equals(v.Art, "wiedervorlage", StringComparison.Ordinal)
            && string.Equals(v.Status, "bestaetigt", StringComparison.Ordinal);

    /// <summary>
    /// Der jüngste wirksame Vermerk je Rechnung — der Stand, der gilt.
    ///
    /// Nach Datum, dann nach der ID.
    /// </summary>
    public static IReadOnlyDictionary<int, MahnRueckstellungStand> Je(IEnumerable<ForderungVermerk> vermerke)
        => (vermerke ?? [])
            .Where(IstWirksam)
            .GroupBy(v => v.RechnungId!.Value)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // The list handed out holds every effective note of the invoice in ID order,
                    // not date order.
                    var alle = g.OrderBy(v => v.Id).ToList();
                    // The latest follow-up date wins with the time of day ignored; on the same day
                    // the higher ID wins.
                    var jung = alle.OrderByDescending(v => v.Datum!.Value.Date).ThenByDescending(v => v.Id).First();

                    // Wer zuletzt geändert hat, gilt als Verfasser; sonst der, der angelegt hat.
                    var geaendert = jung.GeaendertAm > DateTime.MinValue;
                    // DateTime.MinValue in GeaendertAm means never changed. A blank GeaendertVon
                    // falls back to the creator even when a change time exists.
                    var verfasser = geaendert && !string.IsNullOrWhiteSpace(jung.GeaendertVon)
                        ? jung.GeaendertVon!
                        : jung.AngelegtVon;
                    // The time follows the change whenever GeaendertAm is set, independent of the
                    // author chosen above; an unset creation time becomes null.
                    var am = geaendert
                        ? jung.GeaendertAm
                        : jung.AngelegtAm > DateTime.MinValue ? jung.AngelegtAm : (DateTime?)null;

                    // Bis holds only the date. The note is trimmed, and a blank note becomes null.
                    return new MahnRueckstellungStand(
                        g.Key,
                        jung.Datum!.Value.Date,
                        string.IsNullOrWhiteSpace(jung.Text) ? null : jung.Text.Trim(),
                        verfasser,
                        am,
                        alle);
                });

    /// <summary>
    /// Die Rechnungen, deren Zurückstellung über den Stichtag hinaus reicht.
    /// </summary>
    public static IReadOnlySet<int> Zurueckgestellt(IEnumerable<ForderungVermerk> vermerke, DateTime heute)
        => Je(vermerke).Values.Where(s => heute.Date < s.Bis).Select(s => s.RechnungId).ToHashSet();

    /// <summary>
    /// Der Verlauf einer Rechnung — jede bestätigte oder erledigte Wiedervorlage,
    /// älteste zuerst (Anlagezeitpunkt, dann Vermerk-ID).
    /// </summary>
    public static IReadOnlyList<ForderungVermerk> Verlauf(IEnumerable<ForderungVermerk> vermerke, int rechnungId)
        => (vermerke ?? [])
            .Where(v => IstVerlaufsVermerk(v) && v.RechnungId == rechnungId)
            .OrderBy(v => v.AngelegtAm)
            .ThenBy(v => v.Id)
            .ToList();

    /// <summary>Den Verlauf <b>aller</b> Rechnungen in einem Rutsch — ohne eine Abfrage je Rechnung.</summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<ForderungVermerk>> VerlaufJe(IEnumerable<ForderungVermerk> vermerke)
        => (vermerke ?? [])
            .Where(v => IstVerlaufsVermerk(v) && v.RechnungId > 0)
            .GroupBy(v => v.RechnungId!.Value)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<ForderungVermerk>)g.OrderBy(v => v.AngelegtAm).ThenBy(v => v.Id).ToList());

    /// <summary>
    /// Unlike IstWirksam, the history also keeps completed follow-ups and does not itself check the
    /// invoice ID; both text fields compare case-sensitively.
    /// </summary>
    private static bool IstVerlaufsVermerk(ForderungVermerk? v)
        => v is not null
            && v.Datum.HasValue
            && string.Equals(v.Art, "wiedervorlage", StringComparison.Ordinal)
            && (string.Equals(v.Status, "bestaetigt", StringComparison.Ordinal)
                || string.Equals(v.Status, "erledigt", StringComparison.Ordinal));
}
