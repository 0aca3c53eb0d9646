using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Versand;

/// <summary>
/// Wählt die richtige Verpackung für ein Paket und trennt Inhalt von Verpackung.
/// </summary>
/// <remarks>
/// <para>
/// <c>Paket.GewichtKg</c> ist das <i>Brutto</i>gewicht – es kann das Leergewicht der
/// Verpackung enthalten. Der Inhalt je Paket ist <c>Brutto − Leergewicht</c>.
/// </para>
/// </remarks>
public static class VerpackungsWahl
{
    /// <summary>
    /// Sortierung: SortOrder, Name, Id.
    /// </summary>
    public static List<Verpackungsvorlage> Sortiert(IEnumerable<Verpackungsvorlage> alle) =>
        (alle ?? Enumerable.Empty<Verpackungsvorlage>())
            .Where(v => v != null)
            .OrderBy(v => v.SortOrder)
            .ThenBy(v => v.Name ?? "", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(v => v.Id)
            .ToList();

    /// <summary>
    /// Filtering after sorting keeps the Sortiert order, so the first active template is the
    /// default in Standard.
    /// </summary>
    public static List<Verpackungsvorlage> Aktive(IEnumerable<Verpackungsvorlage> alle) =>
        Sortiert(alle).Where(v => v.IstAktiv).ToList();

    /// <summary>Die Standardverpackung: die erste aktive in der Sortierfolge. Null, wenn keine aktiv ist.</summary>
    public static Verpackungsvorlage? Standard(IEnumerable<Verpackungsvorlage> alle) =>
        Aktive(alle).FirstOrDefault();

    /// <summary>
    /// Sucht die Vorlage zur Id – auch eine deaktivierte, damit eine bestehende Belegung
    /// auswählbar bleibt.
    /// </summary>
    public static Verpackungsvorlage? Finde(IEnumerable<Verpackungsvorlage> alle, int? id)
    {
        // The pattern rejects null, zero and negative Ids, so the sentinel 0 for own dimensions
        // never resolves to a template. Inactive templates are deliberately still found.
        if (id is not > 0 || alle == null)
            return null;
        // If Ids repeat, the first match in input order wins, not the first in sort order.
        return alle.FirstOrDefault(v => v != null && v.Id == id.Value);
    }

    /// <summary>
    /// Vorbelegung für ein neues Paket: eine aktive Regelverpackung gewinnt. Hat der Inhalt
    /// eigene Maße, gibt es sonst keine Vorlage; ansonsten die erste aktive Vorlage, deren
    /// Traglast den Inhalt trägt.
    /// </summary>
    /// <param name="inhaltKg">
    /// Inhalt des angelegten Pakets. Steht er fest, scheiden Vorlagen mit gesetzter Traglast
    /// unter diesem Inhalt aus.
    /// </param>
    public static Verpackungsvorlage? FuerNeuesPaket(IEnumerable<Verpackungsvorlage> alle,
        int? regelVorlageId, bool inhaltHatMasse, decimal? inhaltKg = null)
    {
        var regel = Finde(alle, regelVorlageId);
        // A deactivated rule template does not win; selection then falls through to the normal
        // choice.
        if (regel is { IstAktiv: true })
            return regel;
        // Content with its own dimensions gets no template, so a template's dimensions never
        // overwrite it.
        if (inhaltHatMasse)
            return null;
        // Unknown content or an unset capacity accepts any template. Example: with 12 kg content,
        // a 10 kg template is skipped, while a 15 kg or unlimited one is taken.
        return Aktive(alle).FirstOrDefault(v =>
            inhaltKg is not > 0
            || v.MaxTraglastKg is not > 0
            || v.MaxTraglastKg >= inhaltKg);
    }

    /// <summary>
    /// Übernimmt eine Vorlage in ein Paket; als Leergewicht im Gewicht gilt das der alten Vorlage.
    /// </summary>
    public static void Uebernehmen(Paket paket, Verpackungsvorlage? neu, Verpackungsvorlage? alt) =>
        Uebernehmen(paket, neu, alt, alt?.LeergewichtKg ?? 0m);

    /// <summary>
    /// Übernimmt eine Vorlage in ein Paket: Maße, Belegung – und dabei das
    /// <b>Leergewicht im Gesamtgewicht</b>. Rückgabe ist das Leergewicht, das danach im
    /// Gewicht des Pakets enthalten ist.
    /// </summary>
    /// <param name="leergewichtImGewicht">Bestehendes Leergewicht im Gewicht des Pakets.</param>
    /// <param name="gewichtIstGewogen">
    /// Das Gewicht ist gewogen und bleibt unverändert.
    /// </param>
    public static decimal Uebernehmen(Paket paket, Verpackungsvorlage? neu, Verpackungsvorlage? alt,
        decimal leergewichtImGewicht, bool gewichtIstGewogen = false)
    {
        if (paket == null)
            throw new ArgumentNullException(nameof(paket));
        // The Id is set before the null check, so null clears the assignment while the weight and
        // its old tare stay unchanged.
        paket.VerpackungsvorlageId = neu?.Id;
        if (neu == null)
            return leergewichtImGewicht;

        if (neu.HatMasse)
        {
            // Sides are sorted descending, so length is always the longest side. Example: 20×40×10
            // becomes 40/20/10.
            var seiten = Seiten(neu);
            paket.LaengeCm = seiten[0];
            paket.BreiteCm = seiten[1];
            paket.HoeheCm = seiten[2];
        }
        else if (alt?.HatMasse == true && HatMasseVon(paket, alt))
        {
            // Maße, die von der alten Vorlage stammen, werden entfernt; von Hand
            // eingegebene Maße bleiben stehen.
            paket.LaengeCm = null;
            paket.BreiteCm = null;
            paket.HoeheCm = null;
        }

        // Without a positive weight, no tare is contained, so 0 is returned.
        if (paket.GewichtKg is not > 0)
            return 0m;
        // Gewogenes Gewicht bleibt unverändert.
        if (gewichtIstGewogen)
            return neu.LeergewichtKg;
        // Clamped at 0 so an old tare larger than the weight cannot give negative content.
        // Example: 5.2 kg with old tare 0.4 gives 4.8 kg, and with new tare 0.6 the result is 5.4
        // kg.
        var inhalt = Math.Max(0m, paket.GewichtKg.Value - leergewichtImGewicht);
        // A non-positive sum becomes null (unknown weight), not 0.
        paket.GewichtKg = inhalt + neu.LeergewichtKg is > 0 and var brutto
            ? Math.Round(brutto, 3) : null;
        // When the weight became null, 0 is returned, so callers never subtract a tare from a
        // missing weight.
        return paket.GewichtKg is > 0 ? neu.LeergewichtKg : 0m;
    }

    /// <summary>Lang-/Mittel-/Kurzseite.</summary>
    private static decimal[] Seiten(Verpackungsvorlage v) =>
        new[] { v.LaengeCm, v.BreiteCm, v.HoeheCm }.OrderByDescending(s => s).ToArray();

    /// <summary>Stehen die Paketmaße noch in der sortierten Seitenfolge der Vorlage?</summary>
    private static bool HatMasseVon(Paket paket, Verpackungsvorlage v)
    {
        // This compares against sorted sides, as Uebernehmen writes them. Matching values entered
        // by hand in another order count as manual and are kept.
        var seiten = Seiten(v);
        return paket.LaengeCm == seiten[0] && paket.BreiteCm == seiten[1] && paket.HoeheCm == seiten[2];
    }

    /// <summary>
    /// Der noch nicht paketierte Warenanteil (Artikelgewicht − Summe Paket-Netto), oder
    /// null ohne Artikelgewicht oder wenn kein Rest bleibt.
    /// Die Leergewichte liefert die Vorlagenliste.
    /// </summary>
    public static decimal? Restinhalt(IEnumerable<ShipmentPosition> positionen,
        IEnumerable<Paket> pakete, IEnumerable<Verpackungsvorlage> vorlagen)
    {
        // The list is built once because Finde runs per package. Null stays null, and each tare
        // then counts as 0.
        var liste = vorlagen != null ? vorlagen.ToList() : null;
        return Restinhalt(positionen, pakete,
            p => Finde(liste, p.VerpackungsvorlageId)?.LeergewichtKg ?? 0m);
    }

    /// <summary>
    /// Der noch nicht paketierte Warenanteil (Artikelgewicht − Summe Paket-Netto), oder
    /// null ohne Artikelgewicht oder wenn kein Rest bleibt.
    /// </summary>
    /// <param name="leergewichtImGewicht">Je Paket das im Gewicht enthaltene Leergewicht.</param>
    public static decimal? Restinhalt(IEnumerable<ShipmentPosition> positionen,
        IEnumerable<Paket> pakete, Func<Paket, decimal> leergewichtImGewicht)
    {
        var brutto = PaketAufteilung.ArtikelGewicht(positionen);
        // Without a positive item weight there is no remainder to report.
        if (brutto is not > 0)
            return null;
        // Packages without a positive weight are ignored. Each net is clamped at 0, so a package
        // lighter than its tare cannot raise the remainder.
        var paketNetto = (pakete ?? Enumerable.Empty<Paket>())
            .Where(p => p?.GewichtKg is > 0)
            .Sum(p => Math.Max(0m, p.GewichtKg!.Value - leergewichtImGewicht(p)));
        // Example: 10 kg of items and package nets of 3.5 and 4 kg leave 2.5 kg. Overpacking gives
        // null, never a negative value.
        var rest = brutto.Value - paketNetto;
        return rest > 0m ? rest : null;
    }

    /// <summary>Inhalt plus Leergewicht, auf drei Stellen gerundet.</summary>
    public static decimal MitVerpackung(decimal inhaltKg, Verpackungsvorlage? vorlage) =>
        Math.Round(inhaltKg + (vorlage?.LeergewichtKg ?? 0m), 3);

    /// <summary>
    /// Der Inhalt eines Pakets: Gewicht minus Leergewicht der Vorlage. Null bei fehlendem Gewicht.
    /// </summary>
    public static decimal? Inhaltsgewicht(Paket paket, Verpackungsvorlage? vorlage) =>
        paket?.GewichtKg is > 0
            ? Math.Max(0m, paket.GewichtKg.Value - (vorlage?.LeergewichtKg ?? 0m))
            : null;

    /// <summary>
    /// Überschreitet der Inhalt die Traglast der Vorlage? True nur bei bekanntem Gewicht,
    /// gesetzter Traglast und einem Inhalt über ihr.
    /// </summary>
    public static bool UeberTraglast(Paket paket, Verpackungsvorlage? vorlage) =>
        UeberTraglast(paket, vorlage, vorlage?.LeergewichtKg ?? 0m);

    /// <summary>
    /// Wie <see cref="UeberTraglast(Paket, Verpackungsvorlage)"/>, der Inhalt aber mit dem je
    /// Paket bestehenden Leergewicht im Gewicht.
    /// </summary>
    public static bool UeberTraglast(Paket paket, Verpackungsvorlage? vorlage, decimal leergewichtImGewicht)
    {
        // An unset capacity or an unknown weight never counts as overload.
        if (vorlage?.MaxTraglastKg is not > 0 || paket?.GewichtKg is not > 0)
            return false;
        // Strictly greater, so content equal to the capacity passes. Example: 10.5 kg minus 0.5
        // tare is 10, which is not over a 10 kg capacity.
        return paket.GewichtKg.Value - leergewichtImGewicht > vorlage.MaxTraglastKg.Value;
    }

    /// <summary>
    /// Welche bekannten Grenzwerte des Dienstleisters überschreitet die Vorlage?
    /// Leere Liste: kein Widerspruch erkennbar. Unbekanntes ist kein Widerspruch.
    /// </summary>
    public static IReadOnlyList<GrenzUeberschreitung> Ueberschreitungen(Verpackungsvorlage vorlage,
        VersandServiceModel service)
    {
        var liste = new List<GrenzUeberschreitung>();
        // Missing inputs report no conflict.
        if (vorlage == null || service == null)
            return liste;
        // Maße nur prüfen, wenn die Vorlage welche hat.
        if (vorlage.HatMasse)
        {
            // Only the longest side is checked against the length limit, so the template's
            // orientation does not matter.
            if (service.MaxLaengeCm is > 0m && vorlage.LaengsteSeiteCm > service.MaxLaengeCm.Value)
                liste.Add(new GrenzUeberschreitung(VerpackungsGrenze.Laenge,
                    vorlage.LaengsteSeiteCm, service.MaxLaengeCm.Value));
            // A girth of zero or unset on either side skips the check.
            if (service.MaxGurtmassCm is > 0m && vorlage.GurtmassCm is > 0m
                                              && vorlage.GurtmassCm.Value > service.MaxGurtmassCm.Value)
                liste.Add(new GrenzUeberschreitung(VerpackungsGrenze.Gurtmass,
                    vorlage.GurtmassCm.Value, service.MaxGurtmassCm.Value));
        }
        // Leergewicht erreicht schon das Höchstgewicht des Dienstleisters.
        if (service.MaxGewichtKg is > 0m && vorlage.LeergewichtKg >= service.MaxGewichtKg.Value)
            liste.Add(new GrenzUeberschreitung(VerpackungsGrenze.Gewicht,
                vorlage.LeergewichtKg, service.MaxGewichtKg.Value));
        return liste;
    }

    /// <summary>
    /// Der nutzbare Inhalt dieser Vorlage beim jeweiligen Dienstleister:
    /// die niedrigere von Dienstleistergrenze abzüglich Leergewicht und Traglast.
    /// Frei (null), wo beide unbekannt sind.
    /// </summary>
    public static decimal? NutzbarerInhaltKg(Verpackungsvorlage vorlage, VersandServiceModel service)
    {
        if (vorlage == null)
            return null;
        // Example: a 31.5 kg limit with 1.5 kg tare leaves 30 kg. The result is clamped to 0 when
        // the tare exceeds the limit.
        decimal? dienstleister = service?.MaxGewichtKg is > 0
            ? Math.Max(0m, service.MaxGewichtKg.Value - vorlage.LeergewichtKg) : null;
        decimal? traglast = vorlage.MaxTraglastKg is > 0 ? vorlage.MaxTraglastKg : null;
        // If one bound is unknown, the other applies; if both are unknown, the result is null
        // (unrestricted).
        if (!dienstleister.HasValue)
            return traglast;
        return traglast.HasValue
            ? Math.Min(dienstleister.Value, traglast.Value)
            : dienstleister;
    }

    /// <summary>
    /// Die erste Tarifklasse nach SortOrder und Preis, in die die Vorlage nach Seiten,
    /// Gewicht (Leer- oder Volumengewicht, das höhere) und Gurtmaß passt.
    /// Keine Maße, keine Tarife oder keine passende Klasse: null.
    /// </summary>
    public static CarrierTarifEintrag? GuenstigsteTarifklasse(Verpackungsvorlage vorlage,
        IEnumerable<CarrierTarifEintrag> tarife)
    {
        if (vorlage == null || !vorlage.HatMasse || tarife == null)
            return null;
        var seiten = new[] { vorlage.LaengeCm, vorlage.BreiteCm, vorlage.HoeheCm }
            .OrderByDescending(s => s).ToArray();
        // Only the packaging itself is weighed here, not any content.
        var gewicht = Math.Max(vorlage.LeergewichtKg, vorlage.VolumengewichtKg ?? 0m);
        // A missing girth counts as 0 and passes every girth limit.
        var gurtmass = vorlage.GurtmassCm ?? 0m;
        // The first fit wins, so a lower SortOrder beats a cheaper price. The sorted sides are
        // matched against length, width and height limits in that order.
        return tarife
            .Where(t => t != null)
            .OrderBy(t => t.SortOrder).ThenBy(t => t.Preis)
            .FirstOrDefault(t =>
                gewicht <= t.MaxGewichtKg && seiten[0] <= t.MaxLaengeCm
                && seiten[1] <= t.MaxBreiteCm && seiten[2] <= t.MaxHoeheCm
                && gurtmass <= t.MaxGurtmassCm);
    }
}
