/*
 * Checks and normalizes DATEV export journal data before it is written, with no database involved.
 * PruefeAuftrag walks a batch order field by field and throws an ArgumentException at the first
 * rule broken. It uses PruefeText for lengths, PruefeBetrag for amounts, Sha256Hex to recompute
 * the file fingerprint, and IstSha256Hex and BruttoFuerJournal for each receipt. The length limits
 * are public constants, and only Anzeigename shortens text. Sperrname and SperreWartezeitMs give
 * the per-firm lock name and the lock wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BribeRio.SharedModels.Buchhaltung.Datev;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Pruefgrundlagen des DATEV-Exportjournals — reine
    /// Verarbeitung ohne Datenbank, die Pruefungen sind ohne Netzwerk ausfuehrbar.
    /// </summary>
    /// <remarks>
    /// Zu lange Texte werden als Fehler gemeldet statt still abgeschnitten.
    /// </remarks>
    public static class DatevExportJournalPruefung
    {
        public const int MaxBeraterNr = 20;
        public const int MaxMandantNr = 20;
        public const int MaxDateiEncoding = 32;
        public const int MaxDateiname = 260;
        public const int MaxBelegfeld1 = 36;
        public const int MaxName = 200;
        public const int MaxGrund = 500;

        /// <summary>
        /// Wartezeit auf die Sperre (<c>sp_getapplock</c>) beim Schreiben in Millisekunden.
        /// </summary>
        public const int SperreWartezeitMs = 20_000;

        /// <summary>Der Sperrname je Firma.</summary>
        public static string Sperrname(int firmaId) =>
            "datev_export_" + firmaId.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Der SHA-256-Fingerabdruck als Kleinbuchstaben-Hex — das Format von <see cref="IstSha256Hex"/>.</summary>
        public static string Sha256Hex(byte[] daten)
        {
            ArgumentNullException.ThrowIfNull(daten);
            // Convert.ToHexString returns uppercase digits, so the result is lowered to match the
            // only form IstSha256Hex and the ordinal comparison in PruefeAuftrag accept.
            return Convert.ToHexString(SHA256.HashData(daten)).ToLowerInvariant();
        }

        /// <summary>Ist <paramref name="text"/> genau ein SHA-256 (64 Kleinbuchstaben-Hexziffern)?</summary>
        public static bool IstSha256Hex(string text) =>
            text != null
            && text.Length == 64
            && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        /// <summary>Prueft einen Auftrag vor dem Schreiben — ein ungueltiger Auftrag wird nicht geschrieben.</summary>
        public static void PruefeAuftrag(DatevStapelAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);

            if (auftrag.AnfrageId == Guid.Empty)
                throw new ArgumentException("Die Anfrage-Id fehlt.", nameof(auftrag));
            // Only the dates are compared, so times on the same day never fail, and equal dates
            // are allowed.
            if (auftrag.Von.Date > auftrag.Bis.Date)
                throw new ArgumentException("Der Zeitraum ist verkehrt (Von liegt nach Bis).", nameof(auftrag));
            if (auftrag.WirtschaftsjahrBeginn == default)
                throw new ArgumentException("Der Wirtschaftsjahresbeginn fehlt.", nameof(auftrag));
            // Ordinal string comparison: "3", " 03" or "3 " are rejected, and only the two-digit
            // forms pass.
            if (auftrag.Sachkontenrahmen != "03"
                && auftrag.Sachkontenrahmen != "04")
            {
                throw new ArgumentException(
                    $"Sachkontenrahmen '{auftrag.Sachkontenrahmen}' ist weder '03' noch '04'.",
                    nameof(auftrag));
            }
            // Inclusive range: 4 and 8 pass, 3 and 9 throw.
            if (auftrag.Sachkontenlaenge is < 4
                                        or > 8)
            {
                throw new ArgumentException(
                    $"Sachkontenlänge {auftrag.Sachkontenlaenge} liegt nicht zwischen 4 und 8.",
                    nameof(auftrag));
            }
            // leerErlaubt lets an empty or blank number through, but null still throws "fehlt" in
            // PruefeText.
            PruefeText(auftrag.BeraterNr, MaxBeraterNr, "Beraternummer", leerErlaubt: true);
            PruefeText(auftrag.MandantNr, MaxMandantNr, "Mandantennummer", leerErlaubt: true);
            PruefeText(auftrag.DateiEncoding, MaxDateiEncoding, "Zeichensatz", leerErlaubt: false);
            PruefeText(auftrag.Dateiname, MaxDateiname, "Dateiname", leerErlaubt: false);
            if (auftrag.DateiInhalt == null || auftrag.DateiInhalt.Length == 0)
                throw new ArgumentException("Die Datei ist leer.", nameof(auftrag));
            // The hash is recomputed from the content and compared ordinally, so an uppercase
            // DateiSha256 fails even when the bytes match.
            var hash= Sha256Hex(auftrag.DateiInhalt);
            if (!string.Equals(hash, auftrag.DateiSha256, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"Der SHA-256 der Datei ({hash}) passt nicht zum angegebenen Hash ({auftrag.DateiSha256}).",
                    nameof(auftrag));
            }
            // ZeilenAnzahl is only checked for being positive. It is not compared with the sum of
            // the receipts' Zeilen.
            if (auftrag.ZeilenAnzahl <= 0)
                throw new ArgumentException("Der Stapel hat keine Buchungszeilen.", nameof(auftrag));
            PruefeBetrag(auftrag.UmsatzSumme, "Umsatzsumme");
            if (auftrag.Belege == null || auftrag.Belege.Count == 0)
                throw new ArgumentException("Der Stapel hat keine Belege.", nameof(auftrag));
            // HashSet.Add returns false for a BelegId already seen, so the second occurrence of a
            // receipt throws.
            var ids = new HashSet<int>();
            foreach (var beleg in auftrag.Belege)
            {
                if (beleg == null)
                    throw new ArgumentException("Der Stapel enthält einen leeren Beleg.", nameof(auftrag));
                if (beleg.BelegId <= 0)
                    throw new ArgumentException($"Beleg-Id {beleg.BelegId} ist ungültig.", nameof(auftrag));
                if (!ids.Add(beleg.BelegId))
                    throw new ArgumentException($"Beleg {beleg.BelegId} steht doppelt im Stapel.", nameof(auftrag));
                if (!IstSha256Hex(beleg.Fingerabdruck))
                {
                    throw new ArgumentException(
                        $"Der Fingerabdruck von Beleg {beleg.BelegId} ist kein SHA-256 aus 64 Kleinbuchstaben-Hexziffern.",
                        nameof(auftrag));
                }
                PruefeText(beleg.Belegfeld1, MaxBelegfeld1, $"Belegfeld 1 von Beleg {beleg.BelegId}", leerErlaubt: false);
                // The gross amount is rounded before the check, so 10.005 becomes 10.01 and
                // passes. UmsatzSumme is checked unrounded, and 10.005 there is rejected.
                PruefeBetrag(BruttoFuerJournal(beleg.Brutto), $"Brutto von Beleg {beleg.BelegId}");
                if (beleg.Zeilen <= 0)
                    throw new ArgumentException($"Beleg {beleg.BelegId} hat keine Buchungszeile.", nameof(auftrag));
            }
        }

        /// <summary>Das Brutto, wie es ins Journal kommt — auf zwei Nachkommastellen kaufmaennisch gerundet.</summary>
        public static decimal BruttoFuerJournal(decimal brutto) => Math.Round(brutto, 2, MidpointRounding.AwayFromZero);

        /// <summary>Der Grund einer Rücknahme — Pflicht, getrimmt, nicht länger als <see cref="MaxGrund"/>.</summary>
        public static string NormalisiereGrund(string grund)
        {
            // Null counts as empty, so null, "" and whitespace-only input all throw. Unlike the
            // transfer journal, a reversal cannot have an empty reason.
            var gekuerzt = (grund ?? string.Empty).Trim();
            if (gekuerzt.Length == 0)
                throw new ArgumentException("Eine Rücknahme braucht einen Grund.", nameof(grund));
            if (gekuerzt.Length > MaxGrund)
                throw new ArgumentException($"Der Grund ist länger als {MaxGrund} Zeichen.", nameof(grund));
            return gekuerzt;
        }

        /// <summary>Der Anzeigename — getrimmt und auf <see cref="MaxName"/> Zeichen gekuerzt.</summary>
        public static string Anzeigename(string name)
        {
            var gekuerzt = (name ?? string.Empty).Trim();
            // Overlong names are cut to the first MaxName characters instead of being rejected.
            return gekuerzt.Length > MaxName ? gekuerzt[..MaxName] : gekuerzt;
        }

        private static void PruefeText(string text, int max, string was, bool leerErlaubt)
        {
            // Trim is used only for the emptiness test. The length test uses the untrimmed text,
            // so leading and trailing spaces count toward max.
            if (text == null || (!leerErlaubt && text.Trim().Length == 0))
                throw new ArgumentException($"{was} fehlt.");
            // PruefeText passes no parameter name, so these exceptions carry only the message
            // built from "was".
            if (text.Length > max)
                throw new ArgumentException($"{was} ist länger als {max} Zeichen — gekürzt wird nicht.");
        }

        /// <summary>
        /// Only equality matters here, not the rounding mode. 1.234 differs from its rounded value
        /// and throws, while 1.500 equals 1.50 and passes.
        /// </summary>
        private static void PruefeBetrag(decimal betrag, string was)
        {
            // DECIMAL(18,2) — mehr als zwei Nachkommastellen passen nicht.
            if (decimal.Round(betrag, 2) != betrag)
                throw new ArgumentException($"{was} ({betrag.ToString(System.Globalization.CultureInfo.InvariantCulture)}) hat mehr als zwei Nachkommastellen.");
            // DECIMAL(18,2) leaves 16 integer digits, so the largest storable magnitude is
            // 9999999999999999.99. Anything at or above 10^16 in absolute value throws.
            if (Math.Abs(betrag) >= BetragGrenze)
                throw new ArgumentException($"{was} ist zu groß für DECIMAL(18,2).");
        }

        /// <summary>
        /// 10^16 is the first magnitude with 17 integer digits. PruefeBetrag compares against it
        /// with &gt;=.
        /// </summary>
        private static readonly decimal BetragGrenze = 10_000_000_000_000_000m;
    }
}
