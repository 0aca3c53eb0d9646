/*
 * Provides the period context that allocation rules consult and the verdict they return.
 * ZuordnungsBefund says whether to compute, skip or report an allocation with a reason.
 * EuerZuordnungsUmfeld indexes documents and vouchers by id. Its constructor also totals the
 * in-period payments per document, kept apart by whether they were booked on the document itself
 * or on an active income voucher pointing to it. DokumentseiteDeckt compares those two totals.
 */
using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung;

public readonly struct ZuordnungsBefund
{
    public ZuordnungsBefund(ZuordnungsWirkung wirkung, EuerHinweisGrund? grund = null, string? bezeichnung = null)
    {
        Wirkung      = wirkung;
        Grund        = grund;
        Bezeichnung  = bezeichnung;
    }

    public ZuordnungsWirkung Wirkung { get; }

    public EuerHinweisGrund? Grund { get; }

    public string? Bezeichnung { get; }

    /// <summary>
    /// Only Melde attaches a reason, and always with OhneBezug; Rechnen and Uebergehen carry none.
    /// </summary>
    public static ZuordnungsBefund Melde(EuerHinweisGrund grund, string? bezeichnung = null)
        => new ZuordnungsBefund(ZuordnungsWirkung.OhneBezug, grund, bezeichnung);

    public static readonly ZuordnungsBefund Rechnen = new(ZuordnungsWirkung.Rechnen);
    public static readonly ZuordnungsBefund Uebergehen = new(ZuordnungsWirkung.KeinEreignis);
}

public sealed class EuerZuordnungsUmfeld
{
    readonly Dictionary<int, Dokument> _dokumente;
    readonly Dictionary<int, BelegModel> _belege;
    readonly DateTime _von;
    readonly DateTime _bis;
    readonly Dictionary<int, decimal> _dokumentSumme = new();
    readonly Dictionary<int, decimal> _spiegelSumme = new();

    public EuerZuordnungsUmfeld(
        IEnumerable<Dokument>?           dokumente,
        IEnumerable<BelegModel>?         belege,
        IEnumerable<ZahlungsZuordnung>?  zuordnungen,
        DateTime von,
        DateTime bis)
    {
        // Both bounds are cut to the date, and ZaehltImBericht compares dates, so the period
        // includes both end days in full.
        _von = von.Date;
        _bis = bis.Date;

        // For repeated ids the first object is kept.
        _dokumente = (dokumente ?? Enumerable.Empty<Dokument>())
            .Where(d => d != null)
            .GroupBy(d => d.ID)
            .ToDictionary(g => g.Key, g => g.First());

        _belege = (belege ?? Enumerable.Empty<BelegModel>())
            .Where(b => b != null)
            .GroupBy(b => b.Id)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var zz in zuordnungen ?? Enumerable.Empty<ZahlungsZuordnung>())
        {
            if (zz?.Zuordnung == null || zz.Transaktion == null) continue;
            if (!EuerZuordnungsRegel.IstGeldbewegung(zz.Zuordnung.Typ)) continue;
            if (!ZaehltImBericht(zz)) continue;

            var zahlbetrag = ZahlungsLedger.Zahlbetrag(zz);

            // A positive document id wins, and the voucher branch is skipped even if a voucher id
            // is also set.
            if (zz.Zuordnung.DokumentId is int dokumentId && dokumentId > 0)
            {
                _dokumentSumme[dokumentId] = Hole(_dokumentSumme, dokumentId) + zahlbetrag;
                continue;
            }

            // The amount is added under the referenced document id, not under the voucher id.
            if (zz.Zuordnung.BelegId is int belegId && belegId > 0
                && _belege.TryGetValue(belegId, out var beleg)
                && !beleg.IstStorniert
                && !beleg.Archiviert
                && SpiegeltEinDokument(beleg, out var referenziert))
            {
                _spiegelSumme[referenziert] = Hole(_spiegelSumme, referenziert) + zahlbetrag;
            }
        }
    }

    internal bool ZaehltImBericht(ZahlungsZuordnung zuordnung)
    {
        var stichtag = zuordnung?.Wirksamkeitsdatum;
        return stichtag.HasValue && stichtag.Value.Date >= _von && stichtag.Value.Date <= _bis;
    }

    internal bool KennstDuDasDokument(int id, out Dokument? dokument) => _dokumente.TryGetValue(id, out dokument!);

    internal bool KennstDuDenBeleg(int id, out BelegModel? beleg) => _belege.TryGetValue(id, out beleg!);

    internal static bool SpiegeltEinDokument(BelegModel? beleg, out int dokumentId)
    {
        dokumentId = 0;
        if (beleg == null || beleg.Belegtyp != Belegtyp.Einnahme) return false;
        if (!(beleg.DokumentId is int referenziert && referenziert > 0)) return false;
        dokumentId = referenziert;
        return true;
    }

    /// <summary>
    /// False when no direct payment was summed for the document. Otherwise the absolute totals are
    /// rounded to cents and compared: direct 500.004 and mirrored -500.00 both give 500.00, so they
    /// match.
    /// </summary>
    internal bool DokumentseiteDeckt(int dokumentId)
    {
        if (!_dokumentSumme.TryGetValue(dokumentId, out var dokumentseite)) return false;
        var spiegelung = Hole(_spiegelSumme, dokumentId);
        return decimal.Round(Math.Abs(dokumentseite), 2) == decimal.Round(Math.Abs(spiegelung), 2);
    }

    static decimal Hole(Dictionary<int, decimal> tabelle, int schluessel)
        => tabelle.TryGetValue(schluessel, out var wert) ? wert : 0m;

    /// <summary>
    /// Its period is the single day DateTime.MinValue and it holds no data, so every lookup misses
    /// and no sums exist.
    /// </summary>
    public static EuerZuordnungsUmfeld Ohne { get; } = new EuerZuordnungsUmfeld(null, null, null, DateTime.MinValue, DateTime.MinValue);
}
