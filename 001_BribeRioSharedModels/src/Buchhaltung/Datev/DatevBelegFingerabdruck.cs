using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BribeRio.SharedModels.Kontierung;

namespace BribeRio.SharedModels.Buchhaltung.Datev
{
    /// <summary>
    /// Reproduzierbarer Fingerabdruck des Fachinhalts eines Belegs für den DATEV-Export.
    /// Kopfdaten sowie kanonisch sortierte Positions- und Kontierungszeilen werden zu einem Text zusammengefügt
    /// und als SHA256 (<see cref="Sha256Hex"/>) über die UTF-8-Bytes gehasht. Gleicher Inhalt ergibt
    /// gleichen Hash; Trennzeichen in Texten werden maskiert, damit keine Kollisionen über Feldgrenzen entstehen.
    /// </summary>
    public static class DatevBelegFingerabdruck
    {
        /// <summary>
        /// Invariant culture keeps decimal separators and dates independent of the machine locale.
        /// Otherwise the same receipt would hash differently on different machines.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Kopffelder des Belegs, die in den Fingerabdruck eingehen.</summary>
        public static IReadOnlyList<string> KopfFelder { get; } = new[] {
            "Id", "Belegtyp", "Rechnungsdatum", "Brutto", "Netto", "Ust", "SteuersatzProzent",
            "Sachkonto", "Gegenkonto", "Kategorie", "Kostenstelle1", "ExterneRechnungsNr",
            "BelegNr", "ZahlungsempfaengerName", "IstStorniert", "DokumentId", "IstInnergemeinschaftlich" };

        /// <summary>Positionsfelder, die in den Fingerabdruck eingehen; jede Änderung dieser Liste ändert den Hash bestehender Belege.</summary>
        public static IReadOnlyList<string> PositionsFelder { get; } = new[] {
            "Kategorie", "Netto", "UstProzent", "Ust", "Brutto", "Kostenstelle", "Projekt" };

        /// <summary>
        /// Bilde does not read these lists. Its field order is written out by hand, so any change
        /// must be made in both places to keep them in step.
        /// </summary>
        public static IReadOnlyList<string> KontierungsFelder { get; } = new[] {
            "Sachkonto", "Gegenkonto", "Kostenstelle1", "Kostenstelle2", "Kostentraeger",
            "Steuerschluessel", "Netto", "Ust", "Brutto", "Position" };

        /// <summary>Bildet den Fingerabdruck aus Beleg, Positionen und Kontierungen.</summary>
        public static string Bilde(
            BelegModel beleg,
            IEnumerable<BelegEntryLine> positionen,
            IEnumerable<LineKontierung> kontierungen)
        {
            // Only the receipt is required. Null positions or account assignments count as empty.
            ArgumentNullException.ThrowIfNull(beleg);

            var sb = new StringBuilder();
            // The K, P and L prefixes keep record kinds apart. A missing value is written as an
            // empty field, but its separator stays, so field positions never shift. Null and false
            // for IstInnergemeinschaftlich hash the same. Numbers keep two to six decimals, so 1.5
            // and 1.50 both become "1.50", and 0.1234567 becomes "0.123457".
            sb.Append("K|").Append(beleg.Id.ToString(Inv)).Append('|')
              .Append(((int?)beleg.Belegtyp)?.ToString(Inv) ?? "").Append('|')
              .Append(beleg.Rechnungsdatum.ToString("yyyy-MM-dd", Inv)).Append('|')
              .Append(Zahl(beleg.Brutto)).Append('|').Append(Zahl(beleg.Netto)).Append('|')
              .Append(Zahl(beleg.Ust)).Append('|')
              .Append(beleg.SteuersatzProzent is decimal s ? Zahl(s) : "").Append('|')
              .Append(Text(beleg.Sachkonto)).Append('|').Append(Text(beleg.Gegenkonto)).Append('|')
              .Append(Text(beleg.Kategorie)).Append('|').Append(Text(beleg.Kostenstelle1)).Append('|')
              .Append(Text(beleg.ExterneRechnungsNr)).Append('|').Append(beleg.BelegNr.ToString(Inv)).Append('|')
              .Append(Text(beleg.ZahlungsempfaengerName)).Append('|').Append(beleg.IstStorniert ? '1' : '0').Append('|')
              .Append(beleg.DokumentId?.ToString(Inv) ?? "").Append('|')
              .Append(beleg.IstInnergemeinschaftlich == true ? '1' : '0').Append('\n');

            // Zeilen ordinal sortiert, damit die Reihenfolge der Eingabe den Hash nicht beeinflusst
            foreach (var zeile in (positionen ?? Array.Empty<BelegEntryLine>())
                     .Select(p => string.Join('|', "P",
                         Text(p.Kategorie), Zahl(p.Netto), Zahl(p.UstProzent), Zahl(p.Ust), Zahl(p.Brutto),
                         Text(p.Kostenstelle), Text(p.Projekt)))
                     .OrderBy(x => x, StringComparer.Ordinal))
            { sb.Append(zeile).Append('\n'); }

            // Each line is sorted as a whole string, so duplicate lines are kept and both count.
            // Position is part of the line, so lines that differ only in position stay distinct.
            foreach (var zeile in (kontierungen ?? Array.Empty<LineKontierung>())
                     .Select(k => string.Join('|', "L",
                         Text(k.Sachkonto), Text(k.Gegenkonto), Text(k.Kostenstelle1), Text(k.Kostenstelle2),
                         Text(k.Kostentraeger), Text(k.Steuerschluessel), Zahl(k.Netto), Zahl(k.Ust), Zahl(k.Brutto),
                         k.Position.ToString(Inv)))
                     .OrderBy(x => x, StringComparer.Ordinal))
            { sb.Append(zeile).Append('\n'); }

            // GetBytes writes no byte-order mark. The result is always 64 lowercase hex
            // characters.
            return Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>SHA256 der Bytes als kleingeschriebene Hexzeichenkette.</summary>
        public static string Sha256Hex(byte[] daten)
            => Convert.ToHexString(SHA256.HashData(daten)).ToLowerInvariant();

        // Invariante Darstellung mit mindestens zwei und höchstens sechs Nachkommastellen.
        private static string Zahl(decimal wert) => wert.ToString("0.00####", Inv);

        // Getrimmt; Backslash, Trennzeichen und Zeilenumbruch werden maskiert.
        private static string Text(string wert)
            => (wert ?? "").Trim()
                .Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n");
    }
}
