/*
 * Checks a sealed EÜR statement against today's bookings and returns a finding without acting on
 * it. Pruefe runs its gates in a fixed order: missing statement, rule-state fingerprint, period
 * dates, frame settings, then whether any sealed lines remain. The first gate that fails decides
 * the result. Only when all of them pass is today's stock narrowed by EuerFeststellungsUmfang and
 * compared line by line in VergleicheZeilen. That method looks up current records by id,
 * recomputes their fingerprints and attaches a cancellation or latecomer explanation through
 * Erklaere. The collected drift lines then choose the overall finding back in Pruefe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Vergleicht ein Stueck, das zu einem anderen Stand gehoert, mit dem Buchungsstand von
/// heute.
///
/// <para>
/// Das Ergebnis bleibt rein: die Klasse stellt nur den Befund fest, was daraus folgt,
/// entscheidet der Aufrufer.
/// </para>
/// </summary>
public static class EuerGegenprobe
{
    public static EuerGegenprobeBefund Pruefe(
        EuerFestschreibung? feststellung,
        IReadOnlyList<EuerFestschreibungZeile> zeilen,
        EuerFeststellungsBestand heute,
        EuerBerichtsRahmen rahmen)
    {
        // Without a sealed statement there is nothing to compare, so neither the rule state nor
        // the lines are inspected.
        if (feststellung == null)
        {
            return new EuerGegenprobeBefund { Art = EuerGegenprobeArt.KeineFeststellung };
        }
        var regelbefund = PruefeRegelstand(feststellung);
        // A rule-state mismatch ends the check before the period or the lines are looked at, so a
        // line comparison is never reported under a different rule state.
        if (regelbefund != EuerRegelBefund.Bestaetigt)
        {
            return new EuerGegenprobeBefund
            {
                Art = EuerGegenprobeArt.Regeldrift,
                Regelbefund = regelbefund,
                Feststellung = feststellung,
            };
        }
        // Only the calendar date counts, so differing times of day still match. This return also
        // guarantees that rahmen is non-null for the rahmen.Bis use further down.
        if (rahmen == null
            || feststellung.ZeitraumVon.Date != rahmen.Von.Date
            || feststellung.ZeitraumBis.Date != rahmen.Bis.Date)
        {
            return new EuerGegenprobeBefund
            {
                Art = EuerGegenprobeArt.ZeitraumWeichtAb,
                Regelbefund = regelbefund,
                Feststellung = feststellung,
            };
        }
        if (RahmenWeichtAb(feststellung, rahmen))
        {
            return new EuerGegenprobeBefund
            {
                Art = EuerGegenprobeArt.RahmenWeichtAb,
                Regelbefund = regelbefund,
                Feststellung = feststellung,
            };
        }
        // A null list and null entries are dropped. If nothing is left, the statement is reported
        // as not checkable rather than confirmed, because an empty comparison would find no drift.
        var geprueft = (zeilen ?? Array.Empty<EuerFestschreibungZeile>())
            .Where(z => z != null)
            .ToList();
        if (geprueft.Count == 0)
        {
            return new EuerGegenprobeBefund
            {
                Art = EuerGegenprobeArt.NichtPruefbar,
                Regelbefund = regelbefund,
                Feststellung = feststellung,
            };
        }
        var bestandHeute = heute ?? new EuerFeststellungsBestand();
        // The comparison runs against today's stock as narrowed by the scope helpers, not the raw
        // stock; fixed assets are narrowed with the frame's end date.
        var umfang = new EuerFeststellungsBestand
        {
            Vorgaenge = EuerFeststellungsUmfang.Vorgaenge(bestandHeute.Vorgaenge),
            Zuordnungen = EuerFeststellungsUmfang.Zuordnungen(bestandHeute.Vorgaenge, bestandHeute.Zuordnungen),
            Anlagegueter = EuerFeststellungsUmfang.Anlagegueter(bestandHeute.Anlagegueter, rahmen.Bis),
            Belege = EuerFeststellungsUmfang.Belege(bestandHeute.Vorgaenge, bestandHeute.Zuordnungen, bestandHeute.Belege),
        };
        var zeilenDrift = VergleicheZeilen(geprueft, umfang);
        // Precedence: any blocking line outranks any cancellation, and a cancellation outranks the
        // rest. Drift with neither falls to Nachzuegler, even when none of its lines carries an
        // explanation.
        var art = zeilenDrift.Count == 0
            ? EuerGegenprobeArt.Bestaetigt
            : zeilenDrift.Any(d => d.Sperrt)
                ? EuerGegenprobeArt.BestandsdriftOhneStorno
                : zeilenDrift.Any(d => d.Erklaerung == EuerDriftErklaerung.Storno)
                    ? EuerGegenprobeArt.BestandsdriftMitStorno
                    : EuerGegenprobeArt.Nachzuegler;
        return new EuerGegenprobeBefund
        {
            Art = art,
            Regelbefund = regelbefund,
            Zeilen = zeilenDrift,
            Feststellung = feststellung,
        };
    }

    private static EuerRegelBefund PruefeRegelstand(EuerFestschreibung f)
    {
        // A blank or unregistered version yields VersionFehlt, since EuerRegelstand.Fuer returns
        // null for both.
        var info = EuerRegelstand.Fuer(f.RegelVersion);
        if (info == null)
        {
            return EuerRegelBefund.VersionFehlt;
        }
        // The stored fingerprint is trimmed and compared case-insensitively, so upper-case hex or
        // surrounding whitespace still confirms; a null stored value is treated as empty.
        return string.Equals((f.RegelstandFingerabdruck ?? string.Empty).Trim(), info.Fingerabdruck,
            StringComparison.OrdinalIgnoreCase)
            ? EuerRegelBefund.Bestaetigt
            : EuerRegelBefund.FingerabdruckAbgewichen;
    }

    private static bool RahmenWeichtAb(EuerFestschreibung f, EuerBerichtsRahmen rahmen)
    {
        // The VAT status is compared only when the frame names one; in that case a statement
        // without a status also counts as different.
        if (rahmen.UmsatzsteuerstatusId.HasValue && rahmen.UmsatzsteuerstatusId != f.UmsatzsteuerstatusId)
        {
            return true;
        }
        // The fiscal-year start month is always compared, the fiscal-year id only when both sides
        // carry one.
        return rahmen.WjBeginnMonat != f.WjBeginnMonat
            || (rahmen.WirtschaftsjahrId.HasValue
                && f.WirtschaftsjahrId.HasValue
                && rahmen.WirtschaftsjahrId != f.WirtschaftsjahrId);
    }

    private static List<EuerDriftZeile> VergleicheZeilen(
        List<EuerFestschreibungZeile> festgestellt, EuerFeststellungsBestand bestand)
    {
        var drift = new List<EuerDriftZeile>();
        // Each lookup keeps the first record per id; see Nachschlag.
        var vorgaenge = Nachschlag(bestand.Vorgaenge, v => v.Id);
        var zuordnungen = Nachschlag(bestand.Zuordnungen, z => z.Id);
        var gueter = Nachschlag(bestand.Anlagegueter, g => g.Id);
        var belege = Nachschlag(bestand.Belege, b => b.Id);

        // Records every carrier/id pair the statement names, whether it matched or not, so the
        // later loops flag only records the statement never covered.
        var festgestelltGefuehrt = new HashSet<(EuerFeststellungTraeger, int)>();
        foreach (var zeile in festgestellt)
        {
            var traeger = EuerTraegerText.Zu(zeile.Traeger);
            // Lines whose carrier text is not recognised are neither compared nor recorded, so a
            // current record with that id can later appear as new.
            if (traeger == null)
            {
                continue;
            }
            festgestelltGefuehrt.Add((traeger.Value, zeile.TraegerId));
            var aktuell = AktuellerAbdruck(traeger.Value, zeile.TraegerId, vorgaenge,
                zuordnungen, gueter, belege);
            // A sealed record that is absent from today's narrowed stock is reported missing, with
            // no explanation.
            if (aktuell == null)
            {
                drift.Add(new EuerDriftZeile
                {
                    Traeger = traeger.Value,
                    TraegerId = zeile.TraegerId,
                    Art = EuerDriftArt.Fehlt,
                    Erklaerung = EuerDriftErklaerung.Keine,
                });
                continue;
            }
            // Compares the recomputed fingerprint with the stored one, trimmed and
            // case-insensitively; equal lines add no drift.
            if (!string.Equals(aktuell, (zeile.InhaltFingerabdruck ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase))
            {
                drift.Add(new EuerDriftZeile
                {
                    Traeger = traeger.Value,
                    TraegerId = zeile.TraegerId,
                    Art = EuerDriftArt.Geaendert,
                    Erklaerung = Erklaere(traeger.Value, zeile.TraegerId, vorgaenge, zuordnungen, belege, neu: false),
                });
            }
        }

        // Current records absent from the statement become new lines. Fixed assets get no
        // explanation, because Erklaere only resolves transactions, allocations and receipts.
        foreach (var v in bestand.Vorgaenge ?? Array.Empty<PaymentTransaction>())
        {
            if (v != null && !festgestelltGefuehrt.Contains((EuerFeststellungTraeger.Zahlungsvorgang, v.Id)))
            {
                drift.Add(NeueZeile(EuerFeststellungTraeger.Zahlungsvorgang, v.Id,
                    Erklaere(EuerFeststellungTraeger.Zahlungsvorgang, v.Id, vorgaenge, zuordnungen, belege, neu: true)));
            }
        }
        foreach (var z in bestand.Zuordnungen ?? Array.Empty<PaymentAllocation>())
        {
            if (z != null && !festgestelltGefuehrt.Contains((EuerFeststellungTraeger.Zuordnung, z.Id)))
            {
                drift.Add(NeueZeile(EuerFeststellungTraeger.Zuordnung, z.Id,
                    Erklaere(EuerFeststellungTraeger.Zuordnung, z.Id, vorgaenge, zuordnungen, belege, neu: true)));
            }
        }
        foreach (var b in bestand.Belege ?? Array.Empty<BelegModel>())
        {
            if (b != null && !festgestelltGefuehrt.Contains((EuerFeststellungTraeger.Beleg, b.Id)))
            {
                drift.Add(NeueZeile(EuerFeststellungTraeger.Beleg, b.Id,
                    Erklaere(EuerFeststellungTraeger.Beleg, b.Id, vorgaenge, zuordnungen, belege, neu: true)));
            }
        }
        foreach (var g in bestand.Anlagegueter ?? Array.Empty<Anlagegut>())
        {
            if (g != null && !festgestelltGefuehrt.Contains((EuerFeststellungTraeger.Anlagegut, g.Id)))
            {
                drift.Add(NeueZeile(EuerFeststellungTraeger.Anlagegut, g.Id, EuerDriftErklaerung.Keine));
            }
        }
        return drift;
    }

    private static EuerDriftZeile NeueZeile(EuerFeststellungTraeger traeger, int id, EuerDriftErklaerung erklaerung)
    {
        return new EuerDriftZeile
        {
            Traeger = traeger,
            TraegerId = id,
            Art = EuerDriftArt.Neu,
            Erklaerung = erklaerung,
        };
    }

    /// <summary>
    /// Nachtraeglich ueber ein Storno gehoben, sonst Nachzuegler — sonst nichts mehr sagbar.
    /// </summary>
    private static EuerDriftErklaerung Erklaere(EuerFeststellungTraeger traeger, int id,
        Dictionary<int, PaymentTransaction> vorgaenge, Dictionary<int, PaymentAllocation> zuordnungen,
        Dictionary<int, BelegModel> belege, bool neu)
    {
        // Receipts are judged on their own cancel flag, transactions directly, and allocations
        // through the transaction they point to. Any other carrier, or a reference that resolves
        // to nothing, yields Keine.
        PaymentTransaction? vorgang = null;
        if (traeger == EuerFeststellungTraeger.Beleg)
        {
            return belege.TryGetValue(id, out var b) && b.IstStorniert
                ? EuerDriftErklaerung.Storno
                : EuerDriftErklaerung.Keine;
        }
        if (traeger == EuerFeststellungTraeger.Zahlungsvorgang)
        {
            vorgaenge.TryGetValue(id, out vorgang);
        }
        else if (traeger == EuerFeststellungTraeger.Zuordnung
            && zuordnungen.TryGetValue(id, out var z))
        {
            vorgaenge.TryGetValue(z.PaymentTransactionId, out vorgang);
        }
        if (vorgang == null)
        {
            return EuerDriftErklaerung.Keine;
        }
        // A transaction counts as cancelled when its status says so or when it names a reversing
        // transaction; this applies to changed and new lines alike.
        if (vorgang.Status == PaymentTransactionStatus.Storniert || vorgang.StorniertTransaktionId.HasValue)
        {
            return EuerDriftErklaerung.Storno;
        }
        // Latecomer is given only for new lines whose transaction carries an old payment id and
        // whose source is listed in SpiegelQuellen; changed lines never get it.
        return neu && vorgang.AltZahlungId.HasValue && SpiegelQuellen.Contains((int)vorgang.Quelle)
            ? EuerDriftErklaerung.Nachzuegler
            : EuerDriftErklaerung.Keine;
    }

    private static readonly int[] SpiegelQuellen = { 93 };

    private static string? AktuellerAbdruck(EuerFeststellungTraeger traeger, int id,
        Dictionary<int, PaymentTransaction> vorgaenge, Dictionary<int, PaymentAllocation> zuordnungen,
        Dictionary<int, Anlagegut> gueter, Dictionary<int, BelegModel> belege)
    {
        // The default branch covers fixed assets, and any other carrier value would also be looked
        // up among them.
        switch (traeger)
        {
            case EuerFeststellungTraeger.Zahlungsvorgang:
                return vorgaenge.TryGetValue(id, out var v) ? EuerZeilenFingerabdruck.FuerZahlungsvorgang(v) : null;
            case EuerFeststellungTraeger.Zuordnung:
                return zuordnungen.TryGetValue(id, out var z) ? EuerZeilenFingerabdruck.FuerZuordnung(z) : null;
            case EuerFeststellungTraeger.Beleg:
                return belege.TryGetValue(id, out var b) ? EuerZeilenFingerabdruck.FuerBeleg(b) : null;
            default:
                return gueter.TryGetValue(id, out var g) ? EuerZeilenFingerabdruck.FuerAnlagegut(g) : null;
        }
    }

    /// <summary>
    /// Skips null entries and keeps the first entry per key, so later duplicates are ignored
    /// instead of throwing as Dictionary.Add would.
    /// </summary>
    private static Dictionary<int, T> Nachschlag<T>(IReadOnlyList<T>? quelle, Func<T, int> schluessel) where T : class
    {
        var verzeichnis = new Dictionary<int, T>();
        foreach (var eintrag in quelle ?? Array.Empty<T>())
        {
            if (eintrag == null)
            {
                continue;
            }
            var k = schluessel(eintrag);
            if (!verzeichnis.ContainsKey(k))
            {
                verzeichnis[k] = eintrag;
            }
        }
        return verzeichnis;
    }
}
