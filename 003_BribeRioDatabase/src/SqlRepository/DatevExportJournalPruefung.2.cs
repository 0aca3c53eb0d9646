/*
 * Checks a DATEV export batch request and normalizes values before they are written to the
 * journal, without touching a database. PruefeAuftrag runs its checks in a fixed order: request,
 * period and chart of accounts first, then text lengths, the file and its hash, the line count and
 * total, and finally each receipt. The first failing check throws an ArgumentException, and
 * nothing is returned on success. The other helpers build the per-company lock name, round gross
 * amounts, and trim reasons and display names.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using BribeRio.SharedModels.Buchhaltung.Datev;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Reine Regeln des DATEV-Journals — ohne Datenbank, deshalb eigene Datei statt Methoden am
    /// Repository, und deshalb ohne SQL-Server testbar.
    /// </summary>
    public static class DatevExportJournalPruefung
    {
        /// <summary>Höchstlänge der Beraternummer.</summary>
        public const int MaxBeraterNr = 20;
        /// <summary>Höchstlänge der Mandantennummer.</summary>
        public const int MaxMandantNr = 20;
        /// <summary>
        /// Maximum length of the file's character-set name, enforced by PruefeText.
        /// </summary>
        public const int MaxDateiEncoding = 32;
        /// <summary>Höchstlänge des Dateinamens.</summary>
        public const int MaxDateiname = 260;
        /// <summary>Höchstlänge von Belegfeld 1 (Rechnungsnummer); gekürzt wird nicht.</summary>
        public const int MaxBelegfeld1 = 36;
        /// <summary>
        /// Used by Anzeigename, which cuts longer names down instead of rejecting them.
        /// </summary>
        public const int MaxName = 200;
        /// <summary>
        /// Used by NormalisiereGrund, which rejects longer reasons instead of shortening them.
        /// </summary>
        public const int MaxGrund = 500;
        /// <summary>Wie lange eine Ausgabe auf die Stapelsperre (<c>datev_export_&lt;Firma&gt;</c>) warten darf.</summary>
        public const int SperreWartezeitMs = 20_000;

        /// <summary>
        /// Der Name der Stapelsperre je Firma.
        /// </summary>
        public static string Sperrname(int firmaId)
            => $"datev_export_{firmaId.ToString(CultureInfo.InvariantCulture)}";

        /// <summary>SHA-256 als Kleinbuchstaben-Hex — wie im Journal geführt.</summary>
        public static string Sha256Hex(byte[] daten)
        {
            ArgumentNullException.ThrowIfNull(daten);
            // Convert.ToHexString returns uppercase, so lowering it is required to match
            // IstSha256Hex and the ordinal comparison in PruefeAuftrag.
            return Convert.ToHexString(SHA256.HashData(daten)).ToLowerInvariant();
        }

        /// <summary>Prüft Länge und Tippfehler einer Hash-Eingabe, bevor sie zum Journal geht.</summary>
        public static bool IstSha256Hex(string? text)
            => text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        /// <summary>
        /// Prüft einen Antrag, bevor er ins Journal geht: Zeitraum, Kontenrahmen, Längen, Datei-Hash,
        /// Beträge und die einzelnen Belege.
        /// </summary>
        public static void PruefeAuftrag(DatevStapelAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);

            if (auftrag.AnfrageId == Guid.Empty)
                throw new ArgumentException("Die Anfrage-Id fehlt.", nameof(auftrag));

            // Only the date parts are compared, so Von and Bis on the same day always pass,
            // whatever their times are.
            if (auftrag.Von.Date > auftrag.Bis.Date)
                throw new ArgumentException("Der Zeitraum ist verkehrt (Von liegt nach Bis).", nameof(auftrag));

            if (auftrag.WirtschaftsjahrBeginn == default)
                throw new ArgumentException("Der Wirtschaftsjahresbeginn fehlt.", nameof(auftrag));

            // This is an exact string comparison, so "3" or " 03" is rejected.
            if (auftrag.Sachkontenrahmen != "03" && auftrag.Sachkontenrahmen != "04")
                throw new ArgumentException(
                    $"Sachkontenrahmen '{auftrag.Sachkontenrahmen}' ist weder '03' noch '04'.", nameof(auftrag));

            // The bounds are inclusive, so 4 and 8 are both accepted.
            if (auftrag.Sachkontenlaenge < 4 || auftrag.Sachkontenlaenge > 8)
                throw new ArgumentException(
                    $"Sachkontenlänge {auftrag.Sachkontenlaenge} liegt nicht zwischen 4 und 8.", nameof(auftrag));

            // Adviser and client numbers may be empty but not null; only their length is limited.
            PruefeText(auftrag.BeraterNr, MaxBeraterNr, "Beraternummer", leerErlaubt: true);
            PruefeText(auftrag.MandantNr, MaxMandantNr, "Mandantennummer", leerErlaubt: true);
            PruefeText(auftrag.DateiEncoding, MaxDateiEncoding, "Zeichensatz");
            PruefeText(auftrag.Dateiname, MaxDateiname, "Dateiname");

            // A null file and a zero-length array both end up here.
            if (auftrag.DateiInhalt is not { Length: > 0 })
                throw new ArgumentException("Die Datei ist leer.", nameof(auftrag));

            // Sonst passt Journal (aus der Datei) und Kopf (aus DateiSha256) nachher nicht zusammen.
            var gefunden = Sha256Hex(auftrag.DateiInhalt);
            // The computed hash is lowercase, so an uppercase DateiSha256 fails even when it
            // describes the same bytes.
            if (!string.Equals(gefunden, auftrag.DateiSha256, StringComparison.Ordinal))
                throw new ArgumentException(
                    $"Der SHA-256 der Datei ({gefunden}) passt nicht zum angegebenen Hash ({auftrag.DateiSha256}).",
                    nameof(auftrag));

            if (auftrag.ZeilenAnzahl <= 0)
                throw new ArgumentException("Der Stapel hat keine Buchungszeilen.", nameof(auftrag));

            // The total is not rounded first, so 12.345 is rejected here.
            PruefeBetrag(auftrag.UmsatzSumme, "Umsatzsumme");

            if (auftrag.Belege is not { Count: > 0 })
                throw new ArgumentException("Der Stapel hat keine Belege.", nameof(auftrag));

            // Add returns false for an id already seen, so ids 5, 7, 5 fail on the third receipt.
            var ids = new System.Collections.Generic.HashSet<int>();
            foreach (var beleg in auftrag.Belege)
            {
                if (beleg == null)
                    throw new ArgumentException("Der Stapel enthält einen leeren Beleg.", nameof(auftrag));
                if (beleg.BelegId <= 0)
                    throw new ArgumentException($"Beleg-Id {beleg.BelegId} ist ungültig.", nameof(auftrag));
                if (!ids.Add(beleg.BelegId))
                    throw new ArgumentException(
                        $"Beleg {beleg.BelegId} steht doppelt im Stapel.", nameof(auftrag));

                // Uppercase hex digits or any length other than 64 are rejected.
                if (!IstSha256Hex(beleg.Fingerabdruck))
                    throw new ArgumentException(
                        $"Der Fingerabdruck von Beleg {beleg.BelegId} ist kein SHA-256 aus 64 Kleinbuchstaben-Hexziffern.",
                        nameof(auftrag));

                PruefeText(beleg.Belegfeld1, MaxBelegfeld1,
                    $"Belegfeld 1 von Beleg {beleg.BelegId}");
                // The gross amount is rounded before the check, so 12.345 becomes 12.35 and
                // passes. For receipts, only the size limit can reject the gross amount.
                PruefeBetrag(BruttoFuerJournal(beleg.Brutto), $"Brutto von Beleg {beleg.BelegId}");

                if (beleg.Zeilen <= 0)
                    throw new ArgumentException(
                        $"Beleg {beleg.BelegId} hat keine Buchungszeile.", nameof(auftrag));
            }
        }

        /// <summary>
        /// Der Brutto-Betrag, wie ihn das Journal schreibt — auf 2 Stellen gerundet (kaufmännisch, von null weg).
        /// </summary>
        public static decimal BruttoFuerJournal(decimal brutto)
            => decimal.Round(brutto, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Der Grund einer Rücknahme — Pflichtfeld, getrimmt und höchstens <see cref="MaxGrund"/> Zeichen lang.
        /// </summary>
        public static string NormalisiereGrund(string? grund)
        {
            // Null is treated like an empty string, so it fails the check that follows.
            var g = (grund ?? string.Empty).Trim();
            if (g.Length == 0)
                throw new ArgumentException("Eine Rücknahme braucht einen Grund.", nameof(grund));
            // The length is checked after trimming, so surrounding spaces do not count toward the
            // limit.
            if (g.Length > MaxGrund)
                throw new ArgumentException($"Der Grund ist länger als {MaxGrund} Zeichen.", nameof(grund));
            return g;
        }

        /// <summary>Der Anzeigename — getrimmt und auf <see cref="MaxName"/> Zeichen gekürzt.</summary>
        public static string Anzeigename(string? name)
        {
            var n = (name ?? string.Empty).Trim();
            // A 250-character trimmed name keeps its first 200 characters.
            return n.Length > MaxName ? n[..MaxName] : n;
        }

        /// <summary>
        /// Without a paramName, these exceptions do not name the auftrag argument.
        /// </summary>
        private static void PruefeText(string? text, int max, string was, bool leerErlaubt = false)
        {
            // Whitespace-only text counts as missing only when empty text is not allowed.
            if (text == null || (!leerErlaubt && text.Trim().Length == 0))
                throw new ArgumentException($"{was} fehlt.");
            // The length is measured on the untrimmed text, so surrounding spaces count toward the
            // limit.
            if (text.Length > max)
                throw new ArgumentException($"{was} ist länger als {max} Zeichen — gekürzt wird nicht.");
        }

        /// <summary>
        /// This is 10^16. DECIMAL(18,2) leaves 16 digits before the point, so the largest allowed
        /// absolute value is 9,999,999,999,999,999.99.
        /// </summary>
        private const decimal BetragGrenze = 10_000_000_000_000_000m;

        private static void PruefeBetrag(decimal betrag, string was)
        {
            // Only equality matters here, not the rounding mode. For example, 1.005 rounds to
            // 1.00, which differs, so it throws. 1.500 equals 1.50 in value, so trailing zeros
            // pass.
            if (decimal.Round(betrag, 2) != betrag)
                throw new ArgumentException(
                    $"{was} ({betrag.ToString(CultureInfo.InvariantCulture)}) hat mehr als zwei Nachkommastellen.");
            // Math.Abs makes the limit apply equally to negative amounts.
            if (Math.Abs(betrag) >= BetragGrenze)
                throw new ArgumentException($"{was} ist zu groß für DECIMAL(18,2).");
        }
    }
}
