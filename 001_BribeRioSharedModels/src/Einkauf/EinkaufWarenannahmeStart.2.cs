using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Das Ergebnis einer Pruefung vor dem Start einer Warenannahme.
/// </summary>
public sealed class WarenannahmeStartPruefung
{
    public WarenannahmeStartHindernis Hindernis { get; init; }

    /// <summary>Der Meldungsschluessel zum Hindernis.</summary>
    public string MeldungsSchluessel { get; init; } = "";

    /// <summary>Die noch offenen Zeilen der Bestellung.</summary>
    public IReadOnlyList<Eingangserwartung> OffeneZeilen { get; init; } = new List<Eingangserwartung>();

    /// <summary>Der Start ist ohne Hindernis moeglich.</summary>
    public bool Moeglich => Hindernis == WarenannahmeStartHindernis.Keines;

    /// <summary>Der Start ist nur unter Uebersteuern moeglich.</summary>
    public bool TrotzdemMoeglich => Hindernis is WarenannahmeStartHindernis.MengeNichtBelastbar or WarenannahmeStartHindernis.NochNichtGebucht;
}

/// <summary>
/// Wann die Warenannahme gestartet werden darf.
/// </summary>
public static class EinkaufWarenannahmeStart
{
    /// <summary>Die Meldungsschluessel der Hindernisse.</summary>
    public const string SchluesselStorniert = "Purchasing.Notification.GoodsAcceptance.Cancelled";
    public const string SchluesselAbgeschlossen = "Purchasing.Notification.GoodsAcceptance.Completed";
    public const string SchluesselNochNichtBestellt = "Purchasing.Notification.GoodsAcceptance.NotOrdered";
    public const string SchluesselNichtsOffen = "Purchasing.Notification.GoodsAcceptance.NothingOpen";

    /// <summary>
    /// Die offenen Zeilen einer Bestellung: nur die zur Bestellung gehoerenden
    /// mit positiver Restmenge.
    /// </summary>
    public static IReadOnlyList<Eingangserwartung> OffeneZeilenFuer(IEnumerable<Eingangserwartung>? erwartungen, int bestellungId)
    {
        // A missing list or a non-positive order id yields an empty list rather than every row.
        if (erwartungen is null || bestellungId <= 0)
        {
            return new List<Eingangserwartung>();
        }

        // Null entries are skipped so a sparse list cannot throw here.
        return erwartungen.Where(e => e is not null && EinkaufErwartungsPlaner.GehoertZu(e, bestellungId) && e.HatPositiveRestmenge).ToList();
    }

    /// <summary>
    /// Gibt es zu diesem Status ueberhaupt Erwartungen, die abzugleichen sind?
    /// </summary>
    public static bool DarfErwartungenAbgleichen(EinkaufBestellStatus status)
    {
        return EinkaufErwartungsPlaner.ErzeugtErwartungen(status);
    }

    /// <summary>
    /// Was vor dem Start allein aus dem Status folgt, bevor die Zeilen geladen sind.
    /// </summary>
    public static WarenannahmeStartPruefung PruefeStatus(EinkaufBestellStatus status)
    {
        // The status check never looks at rows, so its result always carries an empty row list.
        var offene = new List<Eingangserwartung>();

        // Cancelled is tested before completed, and both before the expectation check, so each
        // gets its own message key.
        if (status == EinkaufBestellStatus.Storniert)
        {
            return Baue(WarenannahmeStartHindernis.Storniert, SchluesselStorniert, offene);
        }

        if (status == EinkaufBestellStatus.Abgeschlossen)
        {
            return Baue(WarenannahmeStartHindernis.Abgeschlossen, SchluesselAbgeschlossen, offene);
        }

        // Statuses that produce no expectations are reported as not yet ordered.
        if (!EinkaufErwartungsPlaner.ErzeugtErwartungen(status))
        {
            return Baue(WarenannahmeStartHindernis.NochNichtBestellt, SchluesselNochNichtBestellt, offene);
        }

        return Baue(WarenannahmeStartHindernis.Keines, "", offene);
    }

    /// <summary>
    /// Die Pruefung mit den geladenen Zeilen. Ohne <paramref name="erwartungenBelastbar"/>
    /// beweist eine leere Zeilenmenge nichts.
    /// </summary>
    public static WarenannahmeStartPruefung Pruefe(
        EinkaufBestellStatus status,
        IEnumerable<Eingangserwartung>? erwartungen,
        int bestellungId,
        bool erwartungenBelastbar = true)
    {
        var vorher = PruefeStatus(status);
        // A status obstacle wins; the rows are not even filtered then.
        if (!vorher.Moeglich)
        {
            return vorher;
        }

        var offene = OffeneZeilenFuer(erwartungen, bestellungId);
        // An empty row set blocks only when the rows are trustworthy. When they are not, the start
        // is allowed with zero open rows.
        if (offene.Count == 0 && erwartungenBelastbar)
        {
            return Baue(WarenannahmeStartHindernis.NichtsOffen, SchluesselNichtsOffen, offene);
        }

        return Baue(WarenannahmeStartHindernis.Keines, "", offene);
    }

    private static WarenannahmeStartPruefung Baue(WarenannahmeStartHindernis hindernis, string schluessel, IReadOnlyList<Eingangserwartung> offene)
    {
        return new WarenannahmeStartPruefung { Hindernis = hindernis, MeldungsSchluessel = schluessel, OffeneZeilen = offene };
    }
}
