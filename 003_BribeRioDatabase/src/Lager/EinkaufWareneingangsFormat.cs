/*
 * Validates a goods receipt order and converts it into a JObject with snake_case keys, and turns a
 * JSON confirmation string back into a typed state. Erstelle and LiesStand share no state and can
 * be called independently. The records carry the order, its lines and the confirmed result.
 * VorgangId and DatumUtc get their defaults when a record is built, so repeated sends keep the
 * same operation id only if they reuse the same instance.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;

namespace BribeRio.Database.Lager;

/// <summary>JSON-Vertrag für den atomaren Eingangsbeleg und die aktuelle Bestätigung.</summary>
internal static class EinkaufWareneingangsFormat
{
    internal static JObject Erstelle(EinkaufWareneingangAuftrag a)
    {
        if (a is null) throw new ArgumentNullException(nameof(a));
        // Rejects non-positive ids, empty Guids, a null or empty line list, non-positive
        // quantities or storage locations, and repeated PositionIds; for example, two lines with
        // PositionId 7 give a distinct count of 1 against a line count of 2, so this throws.
        if (a.FirmaId <= 0 || a.BestellungId <= 0 || a.BenutzerId == Guid.Empty ||
            a.VorgangId == Guid.Empty || a.Zeilen == null || a.Zeilen.Count == 0 ||
            a.Zeilen.Any(z => z.PositionId <= 0 || z.Menge <= 0 || z.LagerortId <= 0) ||
            a.Zeilen.Select(z => z.PositionId).Distinct().Count() != a.Zeilen.Count)
            throw new InvalidOperationException("Wareneingang: Firma, Benutzer, eindeutige Position oder Menge ungültig.");
        // Math.Round(1.2345m, 3) gives 1.234, which differs from the input and throws; 1.5m is
        // unchanged and passes.
        if (a.Zeilen.Any(z => Math.Round(z.Menge, 3) != z.Menge))
            throw new InvalidOperationException("Wareneingang: Mengen dürfen höchstens drei Nachkommastellen haben.");
        // Blank Charge or Seriennummer values become JSON null and other values are trimmed; both
        // dates are converted to UTC and written in the round-trip "O" format.
        return new JObject
        {
            ["firma_id"] = a.FirmaId,
            ["bestellung_id"] = a.BestellungId,
            ["benutzer_id"] = a.BenutzerId.ToString("D"),
            ["vorgang_id"] = a.VorgangId.ToString("D"),
            ["ueberlieferung"] = a.UeberlieferungBestaetigt,
            ["datum"] = a.DatumUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            ["zeilen"] = new JArray(a.Zeilen.Select(z => new JObject
            {
                ["position_id"] = z.PositionId,
                ["menge"] = z.Menge,
                ["lagerort_id"] = z.LagerortId,
                ["charge"] = string.IsNullOrWhiteSpace(z.Charge) ? null : z.Charge.Trim(),
                ["seriennummer"] = string.IsNullOrWhiteSpace(z.Seriennummer) ? null : z.Seriennummer.Trim(),
                ["mhd"] = z.Mhd?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
            }))
        };
    }

    internal static EinkaufWareneingangStand LiesStand(string antwort)
    {
        var r = JObject.Parse(antwort);
        // JObject.Parse throws on malformed JSON; beyond that, the response needs a status and a
        // positionen array.
        if (r["status"] == null || r["positionen"] is not JArray p)
            throw new InvalidOperationException("Wareneingang wurde nicht mit einem gültigen Positionsstand bestätigt.");
        // The status integer is cast straight to the enum, ToDictionary throws if the same
        // position id appears twice, and a missing lieferdatum_ist yields null.
        return new EinkaufWareneingangStand(
            (EinkaufBestellStatus)r.Value<int>("status"),
            p.ToDictionary(z => z.Value<int>("id"), z => z.Value<decimal>("geliefert")),
            r.Value<DateTime?>("lieferdatum_ist"));
    }
}

/// <summary>Eine Position eines Wareneingangs.</summary>
public sealed record EinkaufWareneingangZeile(int PositionId, decimal Menge, int LagerortId,
    string? Charge = null, string? Seriennummer = null, DateTime? Mhd = null);

/// <summary>Ein vollständiger Eingangsbeleg für eine bereits bestätigte Bestellung.</summary>
public sealed record EinkaufWareneingangAuftrag(int FirmaId, int BestellungId, Guid BenutzerId,
    bool UeberlieferungBestaetigt, IReadOnlyList<EinkaufWareneingangZeile> Zeilen)
{
    /// <summary>Unveränderliche Operation für alle Wiederholungen desselben Belegs.</summary>
    public Guid VorgangId { get; init; } = Guid.NewGuid();
    public DateTime DatumUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Autoritärer Stand nach erfolgreicher Bestätigung.</summary>
public sealed record EinkaufWareneingangStand(EinkaufBestellStatus Status,
    IReadOnlyDictionary<int, decimal> GelieferteMengen, DateTime? LieferdatumIst);
