using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BribeRio.SharedModels.Buchhaltung.Datev;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Pruefgrundlagen des DATEV-Uebertragungsjournals —
    /// reine Verarbeitung ohne Datenbank; die Ablehnungsregel steht fuer die
    /// Anwendung und fuer den Test an genau EINER Stelle.
    /// </summary>
    /// <remarks>
    /// Kennungen werden NIE gekuerzt — zu lang ist ein Fehler. Nur Anzeigename und
    /// Detail-Text werden gekuerzt. Was DATEV NICHT geliefert hat, bleibt NULL.
    /// </remarks>
    public static class DatevUebertragungPruefung
    {
        /// <summary>
        /// Identifiers longer than their limit are rejected. Only MaxName and MaxDetail are cut to
        /// length.
        /// </summary>
        public const int MaxGrund = 500;
        public const int MaxDatenbestand = 20;
        public const int MaxUmgebung = 16;
        public const int MaxArt = 16;
        public const int MaxName = 200;
        public const int MaxEreignisArt = 24;
        public const int MaxErgebnis = 16;
        public const int MaxJobId = 100;
        public const int MaxJobAdresse = 500;
        public const int MaxFehlerCode = 50;
        public const int MaxHilfeAdresse = 500;
        public const int MaxDetail = 4000;

        /// <summary>Der Sperrname je Firma — derselbe wie beim Schreiben.</summary>
        public static string Sperrname(int firmaId) =>
            DatevExportJournalPruefung.Sperrname(firmaId);

        /// <summary>
        /// Das Datenbestand-Muster <c>Beraternummer-Mandantennummer</c>
        /// — aus <b>Ziffern</b>, nichts anderes.
        /// </summary>
        public static bool IstDatenbestand(string text) =>
            text != null && DatenbestandMuster.IsMatch(text);

        /// <summary>
        /// [0-9] is used because \d would also accept other Unicode digits. \z is used because $
        /// would allow a trailing newline. For example, "1234567-12345" passes and "12345678-1"
        /// fails.
        /// </summary>
        private static readonly Regex DatenbestandMuster =
            new Regex("^[0-9]{1,7}-[0-9]{1,5}\\z", RegexOptions.CultureInvariant);

        /// <summary>Die erlaubten Ereignisarten.</summary>
        public static readonly IReadOnlyList<string> EreignisArten =
            new[] { "belegbild", "stapel_gesendet", "jobstatus", "abbruch" };

        /// <summary>Die erlaubten Ergebnisse.</summary>
        public static readonly IReadOnlyList<string> Ergebnisse =
            new[] { "ok", "vorhanden", "fehler", "pending", "succeeded", "failed" };

        /// <summary>Die Ablehnungen, die auf den Lauf zurueckkommen koennen.</summary>
        public static readonly IReadOnlyList<string> Ablehnungen =
            new[]
            {
                "stapel_fehlt", "stapel_zurueckgenommen",
                "schon_uebertragen", "kein_datev_stapel",
                "erfolgreich_uebertragen", "versuch_offen",
                "grund_fehlt", "noch_nicht_erfolgreich",
            };

        /// <summary>
        /// Prueft und normalisiert den Auftrag — ein falscher Auftrag wird <b>nicht
        /// geschrieben</b>: gekuerzt wird hier nur der Anzeigename, der Grund wird
        /// getrimmt.
        /// </summary>
        public static DatevUebertragungsAuftrag NormalisiereAuftrag(DatevUebertragungsAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            if (auftrag.AnfrageId == Guid.Empty)
                throw new ArgumentException("Die Anfrage-Id fehlt.", nameof(auftrag));
            // An int cast to the enum that has no named member is rejected here.
            if (!Enum.IsDefined(auftrag.Art))
                throw new ArgumentOutOfRangeException(nameof(auftrag), auftrag.Art, "Unbekannte Übertragungsart.");
            if (!IstDatenbestand(auftrag.Datenbestand))
            {
                throw new ArgumentException($"Der Datenbestand '{auftrag.Datenbestand}' ist nicht 'Berater-Mandant' (1–7 und 1–5 Ziffern).", nameof(auftrag));
            }
            // The match is exact and lower-case. "Sandbox" and null both fail.
            if (auftrag.Umgebung is not ("sandbox" or "produktion"))
            {
                throw new ArgumentException(
                    $"Die Umgebung '{auftrag.Umgebung}' ist weder 'sandbox' noch 'produktion'.",
                    nameof(auftrag));
            }
            // Zero images is allowed.
            if (auftrag.BelegbilderAnzahl < 0)
                throw new ArgumentException("Die Zahl der Belegbilder ist negativ.", nameof(auftrag));
            // `with` returns a copy and leaves the caller's record unchanged. A blank Grund
            // becomes null, and a null BenutzerName becomes an empty string.
            return auftrag with { Grund = NormalisiereGrund(auftrag.Grund), BenutzerName = Anzeigename(auftrag.BenutzerName) };
        }

        /// <summary>Der Grund einer Uebertragung — optional; ein leerer Grund wird <c>NULL</c>.</summary>
        public static string NormalisiereGrund(string grund)
        {
            // Here the reason is optional, unlike the export journal, where it is required.
            // Whitespace-only becomes null, and length is counted after trimming.
            var gekuerzt = (grund ?? string.Empty).Trim();
            if (gekuerzt.Length == 0)
                return null;
            if (gekuerzt.Length > MaxGrund)
                throw new ArgumentException($"Der Grund ist länger als {MaxGrund} Zeichen.", nameof(grund));
            return gekuerzt;
        }

        /// <summary>Der Anzeigename — getrimmt und auf <see cref="MaxName"/> Zeichen gekuerzt.</summary>
        public static string Anzeigename(string name) =>
            Kuerze((name ?? string.Empty).Trim(), MaxName);

        /// <summary>
        /// Prueft und normalisiert ein Journalereignis. Kennungen werden NIE gekuerzt
        /// (<see cref="Kennung"/>), nur der Detail-Text (<see cref="Detail"/>).
        /// </summary>
        public static DatevUebertragungsEreignis NormalisiereEreignis(DatevUebertragungsEreignis ereignis)
        {
            ArgumentNullException.ThrowIfNull(ereignis);
            // The comparison is ordinal and case-sensitive. A null Art matches no entry and is
            // rejected.
            if (!EreignisArten.Contains(ereignis.Art, StringComparer.Ordinal))
                throw new ArgumentException($"Unbekannte Ereignisart '{ereignis.Art}'.", nameof(ereignis));
            if (!Ergebnisse.Contains(ereignis.Ergebnis, StringComparer.Ordinal))
                throw new ArgumentException($"Unbekanntes Ergebnis '{ereignis.Ergebnis}'.", nameof(ereignis));
            // A relational pattern never matches null. Only present values of zero or below are
            // rejected.
            if (ereignis.BelegId is <= 0)
                throw new ArgumentException($"Beleg-Id {ereignis.BelegId} ist ungültig.", nameof(ereignis));
            if (ereignis.DokumentGuid == Guid.Empty)
                throw new ArgumentException("Die Dokument-GUID ist leer.", nameof(ereignis));
            // Any Kennung call can throw, so no partly normalised event is ever returned.
            return ereignis with
            {
                JobId = Kennung(ereignis.JobId, MaxJobId, "Job-Id"),
                JobAdresse = Kennung(ereignis.JobAdresse, MaxJobAdresse, "Job-Adresse"),
                FehlerCode = Kennung(ereignis.FehlerCode, MaxFehlerCode, "Fehlercode"),
                HilfeAdresse = Kennung(ereignis.HilfeAdresse, MaxHilfeAdresse, "Hilfe-Adresse"),
                Detail = Detail(ereignis.Detail),
            };
        }

        /// <summary>Detail-Text — Nullbytes entfernen, leer wird <c>NULL</c>, zu lang wird gekuerzt.</summary>
        public static string Detail(string detail)
        {
            if (detail == null) return null;
            // Null chars are removed first, so a text made only of null chars and spaces becomes
            // null. Other whitespace is kept and is not trimmed.
            var gekuerzt = detail.Replace("\0", string.Empty, StringComparison.Ordinal);
            return string.IsNullOrWhiteSpace(gekuerzt) ? null : Kuerze(gekuerzt, MaxDetail);
        }

        /// <summary>
        /// <b>Die Ablehnungsregel.</b> Eine Uebertragung wird abgelehnt, wenn die Art
        /// nicht zum bisherigen Verlauf passt; sonst <c>null</c>.
        /// </summary>
        /// <param name="jemalsErfolgreich">Hat ein Lauf je DATEV erreicht?</param>
        /// <param name="letzterAbgeschlossen">Ist der letzte Lauf abgeschlossen?</param>
        public static string Ablehnung(
            DatevUebertragungsArt art,
            bool grundVorhanden,
            int versucheAnzahl,
            bool jemalsErfolgreich,
            bool letzterAbgeschlossen)
        {
            // The first matching rule wins. Erst needs zero prior attempts. Wiederholung needs at
            // least one attempt, no success ever and a finished last run. Support needs a reason,
            // at least one success and a finished last run, and it ignores versucheAnzahl. For
            // example, Support with a reason and a success but an open run returns
            // "versuch_offen". Every returned code is listed in Ablehnungen.
            return art switch
            {
                DatevUebertragungsArt.Erst => versucheAnzahl > 0 ? "schon_uebertragen" : null,
                DatevUebertragungsArt.Wiederholung => versucheAnzahl == 0
                    ? "kein_datev_stapel"
                    : jemalsErfolgreich ? "erfolgreich_uebertragen"
                    : !letzterAbgeschlossen ? "versuch_offen" : null,
                DatevUebertragungsArt.Support => !grundVorhanden ? "grund_fehlt"
                    : !jemalsErfolgreich ? "noch_nicht_erfolgreich"
                    : !letzterAbgeschlossen ? "versuch_offen" : null,
                _ => throw new ArgumentOutOfRangeException(nameof(art), art, "Unbekannte Übertragungsart."),
            };
        }

        /// <summary>Der im Journal gespeicherte Wert, auf <see cref="DatevUebertragungsArt"/> abgebildet.</summary>
        public static DatevUebertragungsArt ArtAusWert(string wert) =>
            wert switch
            {
                "erst" => DatevUebertragungsArt.Erst,
                "wiederholung" => DatevUebertragungsArt.Wiederholung,
                "support" => DatevUebertragungsArt.Support,
                _ => throw new InvalidOperationException($"Unbekannte Übertragungsart '{wert}' im Journal."),
            };

        /// <summary>Der im Journal gespeicherte Wert zur Art.</summary>
        public static string WertDerArt(DatevUebertragungsArt art)
        {
            // Undefined values fail here with ArgumentOutOfRangeException before the lookup runs.
            if (!Enum.IsDefined(art))
                throw new ArgumentOutOfRangeException(nameof(art), art, "Unbekannte Übertragungsart.");
            return DatevUebertragungsWerte.Art(art);
        }

        /// <summary>
        /// Kennungen (Job-Nummern, Job-Adressen, Fehlercodes, Hilfe-Adressen) sind
        /// Diagnosewerte von DATEV: zu lang ist ein Fehler, kein Anlass zum Kuerzen.
        /// </summary>
        private static string Kennung(string text, int max, string was)
        {
            // Blank becomes null. A non-blank value is stored untrimmed, so its spaces count
            // toward the limit.
            if (string.IsNullOrWhiteSpace(text))
                return null;
            if (text.Length > max)
                throw new ArgumentException($"{was} ist länger als {max} Zeichen — gekürzt wird nicht.");
            return text;
        }

        /// <summary>
        /// Kuerzt an einer Zeichengrenze — nie mitten in einem
        /// Surrogat-Paar.
        /// </summary>
        private static string Kuerze(string text, int max)
        {
            if (text.Length <= max)
                return text;
            // If the last kept char is a high surrogate, the cut moves one char earlier. For
            // example, max 200 with a high surrogate at index 199 gives 199 chars. max must be at
            // least 1.
            var laenge= char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
            return text[..laenge];
        }
    }
}
