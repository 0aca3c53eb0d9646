/*
 * Builds the draft of a frozen EÜR record from one input: a header that describes the period and
 * the rule version, and one row for each included item, each holding that item's content
 * fingerprint. `Baue` first runs its own refusals, which are a missing rule version, a missing
 * author and a missing or too long reason, and answers each by returning null rather than
 * throwing. It then fills the header and adds rows in a fixed order: payment transactions,
 * allocations, fixed assets and receipts. `EuerFeststellungsUmfang` chooses which items belong,
 * and `EuerZeilenFingerabdruck` computes each fingerprint. `EindeutigerSteuerstatus` is a separate
 * helper that picks the single VAT status overlapping a period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Die Eingabe des Bauers.
/// </summary>
public sealed class EuerFestschreibungEingabe
{
    public int FirmaId { get; init; }
    public DateTime Von { get; init; }
    public DateTime Bis { get; init; }
    /// <summary>
    /// Defaults to 1 when the caller does not set a begin month, and is passed unchanged to the
    /// period calculation and into the header.
    /// </summary>
    public int WjBeginnMonat { get; init; } = 1;
    public EuerWirtschaftsjahrHerkunft WjBeginnHerkunft { get; init; }
    public int? UmsatzsteuerstatusId { get; init; }
    public int? WirtschaftsjahrId { get; init; }
    public string RegelVersion { get; init; } = string.Empty;
    public string Verfasser { get; init; } = string.Empty;
    public int? ErsetztFestschreibungId { get; init; }
    public string? Anlass { get; init; }
    public IReadOnlyList<PaymentTransaction> Vorgaenge { get; init; } = Array.Empty<PaymentTransaction>();
    public IReadOnlyList<PaymentAllocation> Zuordnungen { get; init; } = Array.Empty<PaymentAllocation>();
    public IReadOnlyList<Anlagegut> Anlagegueter { get; init; } = Array.Empty<Anlagegut>();
    public IReadOnlyList<BelegModel> Belege { get; init; } = Array.Empty<BelegModel>();
}

/// <summary>
/// Setzt aus dem Bericht und dem gelesenen Bestand den Festschreibungsentwurf zusammen. Dieselben Eingaben
/// ergeben dieselben Zeilen und dieselben Prüfsummen.
/// </summary>
public static class EuerFestschreibungBauer
{
    public static EuerFestschreibungEntwurf? Baue(EuerFestschreibungEingabe? eingabe)
    {
        if (eingabe is null)
        {
            return null;
        }

        // Fehlt der Regelstand, wird nicht festgeschrieben. Die Wache in
        // EuerFestschreibungsRegel prüft dasselbe früher.
        var regelstand = EuerRegelstand.Fuer(eingabe.RegelVersion);
        if (regelstand is null)
        {
            return null;
        }

        // Ohne Verfasser wird nichts festgeschrieben.
        if (string.IsNullOrWhiteSpace(eingabe.Verfasser))
        {
            return null;
        }

        // A reason made only of whitespace trims to empty and is then treated exactly like no
        // reason at all.
        var anlass = eingabe.Anlass?.Trim();
        if (string.IsNullOrEmpty(anlass))
        {
            anlass = null;
        }

        // Replacing an earlier record requires a reason: with `ErsetztFestschreibungId` set and
        // `anlass` null the draft is refused.
        if (eingabe.ErsetztFestschreibungId is not null && anlass is null)
        {
            return null;
        }

        // The limit is checked against the trimmed text, so a 260-character input with four
        // leading spaces trims to 256 and passes.
        if (anlass is not null && anlass.Length > EuerFestschreibungsRegel.AnlassHoechstlaenge)
        {
            return null;
        }

        var kopf = new EuerFestschreibung
        {
            FirmaId = eingabe.FirmaId,
            // Das Wirtschaftsjahr bemisst sich am Stichtag des Zeitraums.
            Wirtschaftsjahr = EuerPeriode.AusStichtag(eingabe.Bis, eingabe.WjBeginnMonat).Wirtschaftsjahr,
            ZeitraumVon = eingabe.Von.Date,
            ZeitraumBis = eingabe.Bis.Date,
            WjBeginnMonat = eingabe.WjBeginnMonat,
            // Wie der Wirtschaftsjahresbeginn zustande kam.
            WjBeginnHerkunft = EuerWirtschaftsjahrHerkunftText.Aus(eingabe.WjBeginnHerkunft),
            // Der Status, den der Bereich diesem Zeitraum zugeordnet hat.
            // null: kein eindeutiger Status für den Zeitraum.
            UmsatzsteuerstatusId = eingabe.UmsatzsteuerstatusId,
            // Die Bereichszeile, nach der der Bericht geschnitten war.
            WirtschaftsjahrId = eingabe.WirtschaftsjahrId,
            // Der Berichtsstand, unter dem dieser Bericht gerechnet wurde.
            RegelVersion = regelstand.Version,
            RegelstandFingerabdruck = regelstand.Fingerabdruck,
            Anlass = anlass,
            ErsetztFestschreibungId = eingabe.ErsetztFestschreibungId,
            ErstelltVon = eingabe.Verfasser.Trim(),
        };

        // The four loops run in a fixed order, so equal inputs give rows in the same order as well
        // as with the same fingerprints.
        var zeilen = new List<EuerFestschreibungZeile>();
        foreach (var vorgang in EuerFeststellungsUmfang.Vorgaenge(eingabe.Vorgaenge))
        {
            zeilen.Add(Zeile(eingabe.FirmaId, EuerFeststellungTraeger.Zahlungsvorgang, vorgang.Id, EuerZeilenFingerabdruck.FuerZahlungsvorgang(vorgang)));
        }

        foreach (var zuordnung in EuerFeststellungsUmfang.Zuordnungen(eingabe.Vorgaenge, eingabe.Zuordnungen))
        {
            zeilen.Add(Zeile(eingabe.FirmaId, EuerFeststellungTraeger.Zuordnung, zuordnung.Id, EuerZeilenFingerabdruck.FuerZuordnung(zuordnung)));
        }

        // Fixed assets are selected against the end date of the period, not against the payment
        // data.
        foreach (var gut in EuerFeststellungsUmfang.Anlagegueter(eingabe.Anlagegueter, eingabe.Bis))
        {
            zeilen.Add(Zeile(eingabe.FirmaId, EuerFeststellungTraeger.Anlagegut, gut.Id, EuerZeilenFingerabdruck.FuerAnlagegut(gut)));
        }

        // Receipts are selected from transactions and allocations together with the receipt list,
        // so a receipt can only enter through the other inputs.
        foreach (var belegStand in EuerFeststellungsUmfang.Belege(eingabe.Vorgaenge, eingabe.Zuordnungen, eingabe.Belege))
        {
            zeilen.Add(Zeile(eingabe.FirmaId, EuerFeststellungTraeger.Beleg, belegStand.Id, EuerZeilenFingerabdruck.FuerBeleg(belegStand)));
        }

        return new EuerFestschreibungEntwurf { Kopf = kopf, Zeilen = zeilen };
    }

    /// <summary>
    /// Der eine Umsatzsteuerstatus, der in den Zeitraum hineinreicht — oder <c>null</c>,
    /// wenn keiner oder mehrere es tun.
    /// </summary>
    public static int? EindeutigerSteuerstatus(IEnumerable<UmsatzsteuerStatusZeitraum> zeitraeume, DateTime von, DateTime bis)
    {
        // `Take(2)` is enough to tell one status from several. Example: period 2024, status 3
        // valid from 2023-01-01 with no end, status 5 valid from 2024-07-01; both overlap, giving
        // [3, 5] and therefore null.
        var ids = (zeitraeume ?? Enumerable.Empty<UmsatzsteuerStatusZeitraum>())
            .Where(z => z is not null)
            .Where(z => z.GueltigVon.Date <= bis.Date && (z.GueltigBis is null || z.GueltigBis.Value.Date >= von.Date))
            .Select(z => z.Id)
            .Distinct()
            .Take(2)
            .ToList();

        // Covers both the empty case and the ambiguous case; only exactly one distinct id is
        // returned.
        if (ids.Count != 1)
        {
            return null;
        }

        return ids[0];
    }

    /// <summary>
    /// Every row carries the firm id and the carrier as text from `EuerTraegerText`, which pairs it
    /// with the carrier's id.
    /// </summary>
    private static EuerFestschreibungZeile Zeile(int firmaId, EuerFeststellungTraeger traeger, int traegerId, string inhaltAbdruck)
    {
        return new EuerFestschreibungZeile
        {
            FirmaId = firmaId,
            Traeger = EuerTraegerText.Aus(traeger),
            TraegerId = traegerId,
            InhaltFingerabdruck = inhaltAbdruck,
        };
    }
}
