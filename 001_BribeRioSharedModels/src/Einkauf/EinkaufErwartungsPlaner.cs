using BribeRio.SharedModels.Eingang;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>Was mit einer erzeugten Erwartung geschehen soll.</summary>
/// <param name="Art">Anlegen, übernehmen oder stornieren.</param>
/// <param name="Erwartung">Die betroffene Erwartung.</param>
public sealed record ErwartungsAktion(
    ErwartungsAktionArt Art,
    Eingangserwartung Erwartung);

/// <summary>
/// Berechnet, welche eingehenden Erwartungen eine Bestellung erzeugt.
///
/// <para>
/// Der Aufrufer gibt die Bestellung, ihre Positionen und die schon vorhandenen
/// Erwartungen; der Planer sagt nur, was anzulegen, zu aktualisieren oder zu
/// stornieren ist, und schreibt selbst nichts.
/// </para>
/// </summary>
public static class EinkaufErwartungsPlaner
{
    /// <summary>
    /// Ob eine Bestellung in diesem Zustand überhaupt etwas erwartet.
    ///
    /// <para>
    /// Storniert ist <i>kein</i> Zustand, in dem noch erwartet wird. Und ein
    /// unbekannter Zustand erzeugt nichts; eine falsche Meldung ist schlimmer als keine.
    /// </para>
    /// </summary>
    public static bool ErzeugtErwartungen(EinkaufBestellStatus status) => status switch
    {
        EinkaufBestellStatus.Bestellt => true,
        EinkaufBestellStatus.TeilweiseGeliefert => true,
        EinkaufBestellStatus.Geliefert => true,
        EinkaufBestellStatus.Abgeschlossen => true,
        EinkaufBestellStatus.Zugestellt => true,
        EinkaufBestellStatus.Storniert => false,
        _ => false,
    };

    /// <summary>
    /// Der Schlüssel einer Position für die Verknüpfung — damit sie ein neuer
    /// Anlauf wiederfindet, obwohl er die Erwartung nicht im Arbeitsspeicher hält.
    /// </summary>
    public static string PositionsSchluessel(int positionId)
        => positionId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Ob die Erwartung von dieser Bestellung stammt — damit nur <em>ihre</em>
    /// Erwartungen angefasst werden, nicht die anderer Quellen.
    /// </summary>
    public static bool GehoertZu(Eingangserwartung erwartung, int bestellungId) =>
        erwartung is not null &&
        erwartung.QuelleTyp == EingangHerkunft.Einkauf &&
        erwartung.QuelleDokumentId == bestellungId;

    /// <summary>
    /// Plant die Erwartungen einer Bestellung.
    /// </summary>
    /// <param name="bestellung">Die Bestellung selbst (Kopf).</param>
    /// <param name="positionen">Ihre Positionen.</param>
    /// <param name="vorhandene">
    /// Die schon vorhandenen Erwartungen; berücksichtigt werden nur die, die zu dieser
    /// Bestellung gehören (<see cref="GehoertZu"/>).
    /// </param>
    /// <param name="dienstleistungsProduktIds">
    /// Die Produkte, die Dienstleistungen sind. Ihre Positionen werden nicht erwartet.
    /// </param>
    public static IReadOnlyList<ErwartungsAktion> Plane(
        EinkaufBestellung bestellung,
        IReadOnlyList<EinkaufBestellPosition> positionen,
        IReadOnlyList<Eingangserwartung> vorhandene,
        IReadOnlySet<int>? dienstleistungsProduktIds = null)
    {
        // Only the order is required. Null positions or a null list of existing expectations count
        // as empty.
        if (bestellung is null) throw new ArgumentNullException(nameof(bestellung));

        // GehoertZu is false for null entries, so they drop out here along with other sources'
        // expectations.
        var eigene = (vorhandene ?? Array.Empty<Eingangserwartung>())
            .Where(e => GehoertZu(e, bestellung.Id)).ToList();
        var aktionen = new List<ErwartungsAktion>();

        // Storniert (und alles, was keine Erwartung mehr rechtfertigt): offene
        // Erwartungen zurückziehen. Bereits eingetroffene bleiben — sie sind Geschichte.
        if (bestellung.StatusEnum == EinkaufBestellStatus.Storniert || !ErzeugtErwartungen(bestellung.StatusEnum))
        {
            // Only open expectations with a positive remaining quantity are withdrawn. Arrived or
            // closed ones stay untouched.
            aktionen.AddRange(eigene.Where(e => IstOffen(e) && e.HatPositiveRestmenge).Select(Storniere));
            return aktionen;
        }

        // Ordinal comparison matches the invariant-culture keys from PositionsSchluessel exactly.
        var dienstleistungen = dienstleistungsProduktIds ?? new HashSet<int>();
        var lebende = new HashSet<string>(StringComparer.Ordinal);

        // Positions with a quantity of zero or less are skipped. So are service products. A
        // product id of zero or less is never treated as a service. Skipped positions never enter
        // the live set, so their open expectation is withdrawn below.
        foreach (var pos in (positionen ?? Array.Empty<EinkaufBestellPosition>())
            .Where(p => p is not null && p.Menge > 0)
            . Where(p => p.ProduktId <= 0 || !dienstleistungen.Contains(p.ProduktId)))
        {
            // The key counts as live even if its expectation turns out closed. A closed
            // expectation is therefore neither updated nor withdrawn.
            var schluessel = PositionsSchluessel(pos.Id);
            lebende.Add(schluessel);

            // If several expectations carry the same key, only the first is considered for
            // updating.
            var vorhanden = eigene.FirstOrDefault(e => string.Equals(e.QuelleDokumentPositionId, schluessel, StringComparison.Ordinal));
            if (vorhanden is null)
            {
                // A new expectation is not in the existing list, so the withdrawal pass below
                // never sees it.
                aktionen.Add(new ErwartungsAktion(ErwartungsAktionArt.Anlegen, Baue(bestellung, pos)));
                continue;
            }
            // The short-circuit keeps Uebernehme from touching closed expectations. An open one
            // that is unchanged yields no action.
            if (IstOffen(vorhanden) && Uebernehme(vorhanden, bestellung, pos))
                aktionen.Add(new ErwartungsAktion(ErwartungsAktionArt.Aktualisieren, vorhanden));
        }

        // Positionen sind entfallen (gestrichen, zum Dienstleister getauscht):
        // ihre Erwartung zurückziehen.
        aktionen.AddRange(eigene
            .Where(e => IstOffen(e) && e.HatPositiveRestmenge && !lebende.Contains(e.QuelleDokumentPositionId ?? ""))
            .Select(Storniere));

        // Creations and updates come in position order, and withdrawals follow them.
        return aktionen;
    }

    /// <summary>
    /// Ein Kalenderdatum als UTC-Zeitstempel.
    ///
    /// <para>Kalenderdatum bleibt Kalenderdatum: ein Zeitzonen-Versatz würde es von
    /// Mitternacht in den Vortag verschieben — darum mittags, nicht mitternachts.</para>
    /// </summary>
    public static DateTime? AlsKalendertagUtc(DateTime? kalendertag)
        => kalendertag is null ? null
           : DateTime.SpecifyKind(kalendertag.Value.Date.AddHours(12), DateTimeKind.Utc);

    // ── intern ─────────────────────────────────────────────────────────────

    private static bool IstOffen(Eingangserwartung e)
        => e.Status != EingangserwartungStatus.Storniert
           && e.Status != EingangserwartungStatus.Abgelaufen
           && e.Status != EingangserwartungStatus.VollstaendigEingetroffen;

    /// <summary>
    /// The status is set on the given instance itself. The returned action is what tells the caller
    /// to persist it.
    /// </summary>
    private static ErwartungsAktion Storniere(Eingangserwartung e)
    {
        e.Status = EingangserwartungStatus.Storniert;
        return new ErwartungsAktion(ErwartungsAktionArt.Stornieren, e);
    }

    private static Eingangserwartung Baue(EinkaufBestellung bestellung, EinkaufBestellPosition pos)
    {
        // Without a product (id zero or less) the expectation carries no product id.
        var erwartung = new Eingangserwartung
        {
            FirmaId = bestellung.FirmaId,
            QuelleTyp = EingangHerkunft.Einkauf,
            QuelleDokumentId = bestellung.Id,
            QuelleDokumentPositionId = PositionsSchluessel(pos.Id),
            ProduktId = pos.ProduktId > 0 ? pos.ProduktId : null,
            Status = EingangserwartungStatus.Angekuendigt,
        };
        // The change flag is irrelevant here because the whole expectation is new.
        Uebernehme(erwartung, bestellung, pos);
        return erwartung;
    }

    /// <summary>
    /// Übernimmt Kopf- und Positionsdaten und sagt, ob sich etwas geändert hat. Die
    /// erwartete Menge fällt nie unter das bereits Eingetroffene.
    /// </summary>
    private static bool Uebernehme(Eingangserwartung e, EinkaufBestellung bestellung, EinkaufBestellPosition pos)
    {
        // A blank or whitespace description falls back to the article number, then to an empty
        // string.
        var bezeichnung = !string.IsNullOrWhiteSpace(pos.Bezeichnung)
            ? pos.Bezeichnung
            : (pos.ArtikelNr ?? "");
        var absender = bestellung.LieferantName ?? "";
        var referenz = bestellung.BestellNr ?? "";
        // A carrier code the catalog cannot name keeps the carrier already on the expectation, and
        // if there is none it becomes empty.
        var fallbackShipping = BribeRio.SharedModels.Versand.VersanddienstleisterKatalog.AnzeigeName(
            bestellung.CarrierCode) ?? e.Versanddienstleister ?? "";
        // The requested day is stored as noon UTC, so an offset cannot move it to the previous
        // day.
        var eta = AlsKalendertagUtc(bestellung.GewuenschtesLieferdatum);
        var shipping = bestellung.Sendungsnummer ?? "";

        // The larger of arrived and delivered is subtracted. Ordered 10, arrived 3, delivered 4
        // gives a remainder of 6 and an expected 9. Ordered 5 with 7 arrived gives 0 and an
        // expected 7, never below what arrived.
        var restmenge = Math.Max(0, pos.Menge - Math.Max(e.EingetroffeneMenge, pos.GelieferteMenge));
        var neueMenge = e.EingetroffeneMenge + restmenge;

        // The comparison must run before the assignments below, or the flag would always be false.
        var veraendert =
            e.ErwarteteBezeichnung != bezeichnung
            || e.ErwarteteMenge != neueMenge
            || e.Absender != absender
            || e.ReferenzNummer != referenz
            || e.VoraussichtlicherEingangAmUtc != eta
            || e.Sendungsnummer != shipping
            || e.Versanddienstleister != fallbackShipping;

        e.ErwarteteBezeichnung = bezeichnung;
        e.ErwarteteMenge = neueMenge;
        e.Absender = absender;
        e.ReferenzNummer = referenz;
        e.VoraussichtlicherEingangAmUtc = eta;
        e.Sendungsnummer = shipping;
        e.Versanddienstleister = fallbackShipping;
        return veraendert;
    }
}
