using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Ob aus einer Bestellung die Warenannahme beginnen kann.
/// </summary>
public sealed class WarenannahmeStartPruefung
{
    /// <summary>Warum der Eingang unter dieser Bestellung nicht begonnen werden kann oder nur nach
    /// Rueckfrage beginnen darf.</summary>
    public WarenannahmeStartHindernis Hindernis { get; init; }

    /// <summary>Der Eingang kann ohne Hindernis beginnen.</summary>
    public bool Moeglich => Hindernis == WarenannahmeStartHindernis.Keines;

    /// <summary>Noch nicht bestellt oder nichts offen; nach Rueckfrage darf trotzdem fortgefahren werden.</summary>
    public bool TrotzdemMoeglich
    {
        get
        {
            var h = Hindernis;
            return h is WarenannahmeStartHindernis.NochNichtBestellt or WarenannahmeStartHindernis.NichtsOffen;
        }
    }

    /// <summary>Die noch offenen Zeilen dieser Bestellung. Leer, wenn keine offen sind.</summary>
    public IReadOnlyList<Eingangserwartung> OffeneZeilen { get; init; } = [];

    /// <summary>BribeRio-Meldungsschluessel fuer das Hindernis; leer, wenn es keines gibt.</summary>
    public string MeldungsSchluessel { get; init; } = "";
}

/// <summary>
/// The status is checked before the expectations, so a cancelled or completed order never reports
/// open lines.
/// </summary>
public static class EinkaufWarenannahmeStart
{
    public const string SchluesselStorniert = "Purchasing.Notification.GoodsAcceptance.Cancelled";
    public const string SchluesselAbgeschlossen = "Purchasing.Notification.GoodsAcceptance.Completed";
    public const string SchluesselNochNichtBestellt = "Purchasing.Notification.GoodsAcceptance.NotOrdered";
    public const string SchluesselNichtsOffen = "Purchasing.Notification.GoodsAcceptance.NothingOpen";

    /// <summary>Die noch offenen Zeilen einer Bestellung aus allen Erwartungen; leer, wenn die Bestellung
    /// unbekannt oder vollstaendig angekommen ist.</summary>
    public static IReadOnlyList<Eingangserwartung> OffeneZeilenFuer(
        IEnumerable<Eingangserwartung> erwartungen, int bestellungId)
    {
        // A non-positive id never matches an order.
        if (erwartungen is null || bestellungId <= 0) return [];
        return erwartungen
            .Where(e => e is not null && EinkaufErwartungsPlaner.GehoertZu(e, bestellungId) && e.HatPositiveRestmenge)
            .ToList();
    }

    public static bool DarfErwartungenAbgleichen(EinkaufBestellStatus status)
        => EinkaufErwartungsPlaner.ErzeugtErwartungen(status);

    /// <summary>Das, was der Status vorhersagt - ohne Erwartungen. Genug fuer Storniert, Abgeschlossen
    /// und den Fall, dass noch gar nicht bestellt ist.</summary>
    public static WarenannahmeStartPruefung PruefeStatus(EinkaufBestellStatus status)
    {
        IReadOnlyList<Eingangserwartung> keine = [];

        // Storniert and Abgeschlossen are tested before ErzeugtErwartungen, so they keep their own
        // keys instead of falling into NochNichtBestellt.
        if (status == EinkaufBestellStatus.Storniert)
            return Baue(WarenannahmeStartHindernis.Storniert, SchluesselStorniert, keine);
        if (status == EinkaufBestellStatus.Abgeschlossen)
            return Baue(WarenannahmeStartHindernis.Abgeschlossen, SchluesselAbgeschlossen, keine);
        if (!EinkaufErwartungsPlaner.ErzeugtErwartungen(status))
            return Baue(WarenannahmeStartHindernis.NochNichtBestellt, SchluesselNochNichtBestellt, keine);

        // Keines here only means the status allows a start. Open lines are checked by Pruefe.
        return Baue(WarenannahmeStartHindernis.Keines, "", keine);
    }

    /// <summary>Der vollstaendige Zusammenbau: Status, Erwartungen dieser Bestellung, Hindernis.</summary>
    public static WarenannahmeStartPruefung Pruefe(
        EinkaufBestellStatus status,
        IEnumerable<Eingangserwartung> erwartungen,
        int bestellungId,
        bool erwartungenBelastbar = true)
    {
        var statuspruefung = PruefeStatus(status);
        // A status obstacle wins, and the expectations are not read at all, so OffeneZeilen stays
        // empty.
        if (!statuspruefung.Moeglich) return statuspruefung;

        var offene = OffeneZeilenFuer(erwartungen, bestellungId);
        // If the expectations are not reliable, an empty list is not taken as "nothing open" and
        // the start proceeds without lines.
        if (offene.Count == 0 && erwartungenBelastbar)
            return Baue(WarenannahmeStartHindernis.NichtsOffen, SchluesselNichtsOffen, offene);

        return Baue(WarenannahmeStartHindernis.Keines, "", offene);
    }

    private static WarenannahmeStartPruefung Baue(
        WarenannahmeStartHindernis hindernis, string schluessel, IReadOnlyList<Eingangserwartung> offene)
        => new() { Hindernis = hindernis, MeldungsSchluessel = schluessel, OffeneZeilen = offene };
}
