using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Steuerung;

/// <summary>
/// Der fachliche Stand eines Umsatzes, auf dem die Kandidatenzeile ruht: Erledigung,
/// Zahlungsverknuepfung sowie Betrag und Kennzeichen jedes Belegs. Aendert sich der
/// Stand, ist die Belegnummer in der Zeile nicht mehr gedeckt.
/// </summary>
/// <remarks>
/// Betraege mit zwei Nachkommastellen, Belege nach ihrer ID geordnet.
/// </remarks>
public static class BankabgleichFingerabdruck
{
    /// <summary>
    /// The same inputs give the same 16-character lowercase hex string on any machine. A different
    /// string means the state changed after the line was built. Null belege counts as no receipts.
    /// </summary>
    public static string Bilde(
        bool umsatzErledigt,
        long? verknuepfterBelegId,
        IEnumerable<(long BelegId, decimal Betrag, bool Soll)>? belege)
    {
        // Invariant culture keeps digits independent of the server locale. An unlinked transaction
        // writes "-", e.g. "u:1;v:-".
        var text = new StringBuilder()
            .Append("u:").Append(umsatzErledigt ? '1' : '0')
            .Append(";v:").Append(verknuepfterBelegId?.ToString(CultureInfo.InvariantCulture) ?? "-");
        // Sorting by ID makes the result independent of the input order.
        var aufsteigend = (belege ?? Enumerable.Empty<(long, decimal, bool)>()).OrderBy(b => b.BelegId);
        foreach (var (belegId, betrag, soll) in aufsteigend)
        {
            // Amounts are rounded to cents away from zero: 12.345 gives "12.35" and 12.5 gives
            // "12.50". Differences that round to the same cent leave the fingerprint unchanged.
            text.Append(";b:").Append(belegId.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(Math.Round(betrag, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture))
                .Append(':').Append(soll ? '1' : '0');
        }
        // Only the first 8 of the 32 SHA-256 bytes are kept, which gives 16 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())), 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Der fachliche Stand eines Rueckgaengig-Schritts, auf dem die Kandidatenzeile ruht:
    /// Erledigung und Zahlungsverknuepfung des Umsatzes sowie je Zahlung der Tupel
    /// (Zahlungs-Nr, Beleg, Betrag, Kunde), danach je Zielumsatz dessen Betrag.
    /// Aendert sich der Stand, ist die Rueckgaengig-Nummer nicht mehr gedeckt.
    /// </summary>
    public static string BildeRuecknahme(
        bool umsatzErledigt,
        long? verknuepfterBelegId,
        IEnumerable<(long ZahlungNr, string BelegNr, decimal Betrag, long KundeId)>? zahlungen,
        IEnumerable<(long UmsatzNr, decimal Betrag)>? ziele)
    {
        // The "r|" start keeps this text apart from any text built by Bilde, so the two kinds hash
        // different inputs.
        var text = new StringBuilder("r|")
            .Append("u:").Append(umsatzErledigt ? '1' : '0')
            .Append(";v:").Append(verknuepfterBelegId?.ToString(CultureInfo.InvariantCulture) ?? "-");
        var zahlungsListe = (zahlungen ?? Enumerable.Empty<(long, string, decimal, long)>()).OrderBy(z => z.ZahlungNr).ThenBy(z => z.BelegNr, StringComparer.Ordinal);
        foreach (var (zahlungNr, belegNr, betrag, kundeId) in zahlungsListe)
        {
            // Numbers are trimmed and upper-cased, so " re-7 " and "RE-7" hash alike. Null counts
            // as empty.
            text.Append(";z:").Append(zahlungNr.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append((belegNr ?? string.Empty).Trim().ToUpperInvariant())
                .Append(':').Append(Math.Round(betrag, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture))
                .Append(':').Append(kundeId.ToString(CultureInfo.InvariantCulture));
        }
        // Targets are tagged "o:" and payments "z:", so neither can be read as the other.
        foreach (var (umsatzNr, betrag) in (ziele ?? Enumerable.Empty<(long, decimal)>()).OrderBy(z => z.UmsatzNr))
        {
            text.Append(";o:").Append(umsatzNr.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(Math.Round(betrag, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture));
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())), 0, 8).ToLowerInvariant();
    }
}
