using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>Ein einzelner Forderungs-Hinweis im Text einer E-Mail.</summary>
/// <param name="Code">Maschinenlesbarer Code, z. B. "zahlungsbehauptung" oder "bestellnummer_fehlt".</param>
/// <param name="Auszug">Höchstens <see cref="ForderungsMailHinweise.HoechstZeichenAuszug"/> Zeichen, einzeilig.</param>
/// <param name="GenanntesDatum">Das im Text angegebene Datum (Zahlungstermin, z. B. Zieldatum),
/// sonst null. Für die Zusagen-Auswertung ist das der angekündigte Termin.</param>
public sealed record ForderungsMailTreffer(
    string Code,
    string Auszug,
    DateTime? GenanntesDatum);

/// <summary>
/// Findet im deutschen und englischen Text eingehender Geschäftsmails typische Hinweise für
/// Rechnungs-Forderungen — <strong>ohne KI und ohne jeden externen Aufruf</strong>.
/// Die Ergebnisse sind Hinweise für die Bearbeitung, keine Rechtsprüfung und nicht KI-generiert.
/// Der Dienst arbeitet auf einfachen Argumenten.
/// </summary>
public static class ForderungsMailHinweise
{
    /// <summary>Der Code für eine Zahlungsbehauptung.</summary>
    public const string Zahlungsbehauptung = "zahlungsbehauptung";

    /// <summary>Größte Länge eines Auszugs.</summary>
    public const int HoechstZeichenAuszug = 200;

    /// <summary>
    /// CultureInvariant keeps case-insensitive matching independent of the current culture.
    /// </summary>
    private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Längenbegrenzung: von einem Mail-Text werden höchstens 20.000 Zeichen ausgewertet, der Rest nicht.
    /// </summary>
    private const int HoechstZeichenText = 20000;

    /// <summary>
    /// The limit applies to each single match call. Alle and Passt treat a timeout as no match.
    /// </summary>
    private static readonly TimeSpan Zeitgrenze = TimeSpan.FromMilliseconds(250);

    /// <summary>Ein Zeichen innerhalb eines Satzes: kein Satzzeichen und kein Umbruch, wohl aber ein
    /// Punkt neben einer Ziffer — "29. Mai" teilt seinen Satz nicht, "beglichen. Zahlung erfolgt" dagegen sehr wohl.</summary>
    private const string L = @"(?:[^.!?\n]|(?<=\d)\.|\.(?=\d))";

    /// <summary>
    /// Behauptung, die Rechnung sei bereits bezahlt / die Zahlung sei erfolgt. Im Deutschen
    /// genügt ein bloßes "bezahlt" nicht.
    /// </summary>
    private static readonly Regex Behauptung = new(
        @"\b(?:bereits|schon)\s+(?:(?:komplett|vollständig|vollstaendig)\s+)?(?:bezahlt|überwiesen|ueberwiesen|beglichen|gezahlt)\b" +
        @"|\b(?:haben|habe|hatten|hatte)\b" + L + @"{0,40}?\b(?:bezahlt|überwiesen|ueberwiesen|beglichen|gezahlt)\b" +
        @"|\b(?:wurde|wurden|ist|sind|war)\s+(?:bereits\s+|schon\s+|am\s+\S+\s+)?(?:bezahlt|überwiesen|ueberwiesen|beglichen|gezahlt|ausgeglichen)\b" +
        @"|\b(?:Zahlung|Überweisung|Ueberweisung)\s+(?:ist|wurde)\s+(?:bereits\s+|schon\s+)?(?:raus|erfolgt|getätigt|veranlasst|ausgeführt|unterwegs)\b" +
        @"|\b(?:Zahlung|Überweisung|Ueberweisung)\s+(?:(?:bereits|schon)\s+(?:erfolgt|getätigt|veranlasst|ausgeführt|raus)|erfolgte|ging\s+(?:am|raus|hinaus))\b" +
        @"|\b(?:already|have|has|had|was|were|been|we|i)\s+(?:been\s+)?(?:already\s+)?(?:paid|settled|transferred|wired|remitted)\b" +
        @"|\bpayment\s+(?:has\s+been|have\s+been|was|is)\s+(?:already\s+)?(?:made|sent|done|completed|processed|executed|transferred)\b" +
        @"|\b(?:payment|transfer)\s+(?:made|sent|done)\b" +
        @"|\btransferred\b",
        O, Zeitgrenze);

    /// <summary>Zusage, jetzt oder künftig zu zahlen.</summary>
    private static readonly Regex Zusage = new(
        @"\b(?:wir|ich)\s+(?:werden|werde)\b" + L + @"{0,60}?\b(?:bezahlen|überweisen|ueberweisen|begleichen|zahlen|anweisen|ausgleichen)\b" +
        @"|\b(?:bezahlen|überweisen|ueberweisen|begleichen|zahlen)\s+(?:wir|ich)\s+(?:bis|am|zum|spätestens|Ende|nächste|kommende|in)\b" +
        @"|\b(?:Zahlung|Überweisung|Ueberweisung|Betrag)\s+(?:erfolgt|folgt|kommt|geht)\s+(?:bis|am|zum|spätestens|Ende|nächste|kommende|in|morgen)\b" +
        @"|\bwird\s+(?:bis|am|zum|spätestens|Ende|nächste|kommende|morgen)\b" + L + @"{0,40}?\b(?:bezahlt|überwiesen|ueberwiesen|beglichen|ausgeglichen|ausgeführt|angewiesen)\b" +
        @"|\bZahlungszusage\b|\bzahlungsplan\b|\bRatenzahlung\b" +
        @"|\b(?:we|i)\s+(?:will|shall|are\s+going\s+to|am\s+going\s+to)\s+(?:pay|transfer|settle|remit|wire)\b" +
        @"|\b(?:payment|transfer)\s+will\s+be\s+(?:made|sent|done|transferred|executed)\b" +
        @"|\bwill\s+be\s+(?:paid|transferred|settled)\b",
        O, Zeitgrenze);

    /// <summary>Bestellnummer fehlt oder wird verlangt.</summary>
    private static readonly Regex Bestellnummer = new(
        @"(?:\bfehlt|\bfehlen|\bfehlende[nrs]?|\bohne|\bkeine|\bbenötigen|\bbrauchen|\bangeben|\bnennen|\bergänzen|\bnachreichen|\bmitteilen)\b" + L + @"{0,40}?Bestell\s*-?\s*(?:nummer|nr\b)" +
        @"|Bestell\s*-?\s*(?:nummer|nr\b)\.?" + L + @"{0,40}?\b(?:fehlt|fehlen|angeben|nennen|ergänzen|nachreichen|mitteilen|vermerken|benötigt|erforderlich|vergessen)" +
        @"|\b(?:missing|without|no|need|require[sd]?|provide|include|add)\b" + L + @"{0,30}?\b(?:PO|purchase\s+order)\b" +
        @"|\b(?:PO|purchase\s+order)\s*(?:number|no\.?|#)?\s+(?:is\s+)?(?:missing|required|needed)\b",
        O, Zeitgrenze);

    /// <summary>
    /// The \w* after the nouns also accepts plurals and compounds such as "Lieferscheine".
    /// </summary>
    private static readonly Regex Leistungsnachweis = new(
        @"(?:\bfehlt|\bfehlen|\bfehlende[nrs]?|\bohne|\bbenötigen|\bbrauchen|\bnachreichen|\bzusenden|\bschicken|\bsenden|\bliegt\s+(?:uns\s+)?nicht\s+vor|\bnicht\s+erhalten)\b" + L +
            @"{0,40}?(?:Leistungsnachweis|Liefernachweis|Stundennachweis|Abnahmeprotokoll|Lieferschein|Arbeitsnachweis|Stundenzettel)" +
        @"|(?:Leistungsnachweis|Liefernachweis|Stundennachweis|Abnahmeprotokoll|Lieferschein|Arbeitsnachweis|Stundenzettel)" + @"\w*" + L +
            @"{0,40}?\b(?:fehlt|fehlen|nachreichen|zusenden|schicken|senden|benötigt|erforderlich|liegt\s+(?:uns\s+)?nicht\s+vor|nicht\s+erhalten)" +
        @"|\bproof\s+of\s+(?:delivery|service|performance)\b" +
        @"|\b(?:missing|need|require[sd]?|without|send|provide)\b" + L + @"{0,30}?\b(?:delivery\s+note|timesheet|time\s+sheet|service\s+report)\b",
        O, Zeitgrenze);

    private static readonly Regex Korrektur = new(
        @"\bRechnungskorrektur\b|\bkorrigierte\s+Rechnung\b" +
        @"|\bRechnung\s+(?:zu\s+)?(?:korrigieren|berichtigen|stornieren)\b" +
        @"|\bKorrektur\s+der\s+Rechnung\b|\bneue\s+Rechnung\b|\bStornorechnung\b" +
        @"|(?:\bbitte|\berbitten|\bbenötigen|\bbrauchen|\bausstellen|\berstellen|\bsenden|\bschicken)\b" + L +
            @"{0,40}?\bGutschrift\b" +
        @"|\bGutschrift\b" + L + @"{0,40}?\b(?:ausstellen|erstellen|senden|schicken|erbitten|benötigen|brauchen)\b" +
        @"|\bcredit\s+note\b|\bcorrected\s+invoice\b" +
        @"|\b(?:correct|amend|cancel|reissue|re-issue)\s+(?:the\s+|this\s+|your\s+)?invoice\b" +
        @"|\binvoice\s+correction\b",
        O, Zeitgrenze);

    private static readonly Regex Reklamation = new(
        @"\bReklamation\b|\breklamier\w*|\bMängel\w*|\bMangel\b|\bmangelhaft\w*|\bdefekt\w*" +
        @"|\bbeschädigt\w*|\bfehlerhaft\w*|\bfalsch\s+geliefert\b|\bunvollständig\s+geliefert\b" +
        @"|\bfunktioniert\s+nicht\b|\bnicht\s+funktionsfähig\b" +
        @"|\bcomplaint\b|\bdefective\b|\bdamaged\b|\bfaulty\b|\bnot\s+working\b|\bdoes\s+not\s+work\b|\bdoesn't\s+work\b",
        O, Zeitgrenze);

    private static readonly Regex Ansprechpartner = new(
        @"\bnicht\s+(?:mehr\s+)?(?:zuständig|zustaendig|im\s+Unternehmen|bei\s+uns\s+beschäftigt)\b" +
        @"|\barbeitet\s+nicht\s+mehr\b" +
        @"|\bfalsche[nrs]?\s+(?:Ansprechpartner\w*|Empfänger\w*|E-?Mail-?Adresse|Adresse|Kontakt\w*|Abteilung)\b" +
        @"|\b(?:Rechnungen|Rechnung|Mahnungen)\s+bitte\s+(?:künftig\s+|zukünftig\s+|nur\s+noch\s+|nur\s+)?an\b" +
        @"|\bwrong\s+(?:contact|person|recipient|address|department)\b" +
        @"|\bno\s+longer\s+(?:with|works|working|responsible|employed)\b" +
        @"|\bnot\s+(?:the\s+right|the\s+correct|responsible)\b",
        O, Zeitgrenze);

    /// <summary>Jeder Code mit seinem Muster; die Reihenfolge bleibt stabil.</summary>
    private static readonly (string Code, Regex Muster)[] Regeln =
    [
        (Zahlungsbehauptung, Behauptung),
        ("zahlungszusage_erwaehnt", Zusage),
        ("bestellnummer_fehlt", Bestellnummer),
        ("leistungsnachweis_fehlt", Leistungsnachweis),
        ("korrektur_erbeten", Korrektur),
        ("reklamation", Reklamation),
        ("ansprechpartner_falsch", Ansprechpartner)
    ];

    // ───────────────────────────── Öffentliche API ─────────────────────────────

    /// <summary>
    /// Erkennt die Hinweise in Betreff und Text. Betreff und jeder Absatz des Textes werden getrennt
    /// geprüft: ein Befund entsteht in genau einer dieser Quellen, nie aus deren Zusammenlegung.
    /// Je Regel höchstens ein Befund — der erste Treffer; jeder Befund trägt Code, Fundstelle
    /// (Auszug) und, wo der Text ein Datum nennt, das genannte Datum.
    /// </summary>
    /// <param name="betreff">Der Betreff der Mail.</param>
    /// <param name="text">Der Text der Mail als Klartext.</param>
    /// <param name="maildatum">Das Versanddatum; Bezugspunkt für Daten, die das Jahr nicht nennen.</param>
    /// <returns>Die Befunde in der festen Reihenfolge der Regeln.</returns>
    public static IReadOnlyList<ForderungsMailTreffer> Erkenne(
        string? betreff, string? text, DateTime? maildatum = null)
    {
        var quellen = new List<string>();
        var bs = Einzeilig(betreff ?? "");
        // An empty or whitespace-only subject adds no source.
        if (bs.Length > 0) quellen.Add(bs);
        foreach (var absatz in OhneVerlauf(text)) quellen.Add(absatz);
        // With no subject and no paragraphs, the result is empty.
        if (quellen.Count == 0) return Array.Empty<ForderungsMailTreffer>();

        var treffer = new List<ForderungsMailTreffer>();
        // Rules form the outer loop, so the result keeps the rule order and holds at most one
        // entry per rule. Within a rule, the subject is tried before the paragraphs, in text
        // order.
        foreach (var (code, muster) in Regeln)
        {
            foreach (var quelle in quellen)
            {
                var m = ErsterTreffer(code, muster, quelle);
                if (m is null) continue;
                treffer.Add(new ForderungsMailTreffer(
                    code, Auszug(quelle, m.Index, m.Length), GenanntesDatum(code, quelle, m, maildatum)));
                // Only the first source with a hit counts for a rule.
                break;
            }
        }
        return treffer;
    }

    /// <summary>
    /// Der erste Treffer einer Quelle, der der Regel genügt: bei der Behauptung wird ein Fund verworfen,
    /// der keine Behauptung ist, bei der Zusage ein verneinter Fund; dann zählt der nächste.
    /// </summary>
    private static Match? ErsterTreffer(string code, Regex muster, string text)
    {
        foreach (var m in Alle(muster, text))
        {
            // Only these two codes are filtered. Every other rule takes its first raw match.
            if (code == Zahlungsbehauptung && !IstBehauptung(text, m)) continue;
            if (code == "zahlungszusage_erwaehnt" && IstVerneint(text, m)) continue;
            return m;
        }
        return null;
    }

    /// <summary>
    /// Ob der Treffer in seinem Satz eine Behauptung ist. Verneint, künftig ("wird", "soon", "bald")
    /// oder an eine Bedingung gebunden ("falls", "wenn") ist er keine; ein fragender Satz ebenfalls nicht.
    /// Bedingung und Zukunft werden im Satzteil vor dem Treffer (bis Komma oder Semikolon) geprüft.
    /// </summary>
    private static bool IstBehauptung(string text, Match m)
    {
        if (IstVerneint(text, m)) return false;

        var (von, bis) = Satz(text, m.Index, m.Index + m.Length);
        // bis is the index of the sentence-ending character. A '?' there makes the whole sentence
        // a question.
        if (bis < text.Length && text[bis] == '?') return false;

        var (anfang, _) = Satzteil(text, m.Index, m.Index + m.Length);
        // The matched words are included here, so "will be transferred" is rejected through the
        // "will" in front of "transferred". The condition check sees only the prefix. The clause
        // stops at a comma, so in "Falls Sie fragen, wir haben bezahlt" the "Falls" is not seen
        // and the claim stands.
        var davor = text[anfang..m.Index] + " " + m.Value;
        return !Passt(Bedingung, text[anfang..m.Index]) && !Passt(Zukunft, davor);
    }

    /// <summary>
    /// Ob der Treffer selbst eine Verneinung enthält oder die höchstens 25 Zeichen davor,
    /// soweit sie im selben Satzteil liegen.
    /// </summary>
    private static bool IstVerneint(string text, Match m)
    {
        // The gap L{0,40} in the match can itself contain "nicht", as in "haben die Rechnung nicht
        // bezahlt".
        if (Passt(Verneinung, m.Value)) return true;

        var (teilVon, _) = Satzteil(text, m.Index, m.Index + m.Length);
        // The window is at most 25 characters but never crosses a comma, semicolon or sentence
        // end. Example: match at 40 with the clause starting at 30 gives the window 30..40.
        var von = Math.Max(teilVon, m.Index - 25);
        return Passt(Verneinung, text[von..m.Index]);
    }

    /// <summary>
    /// Das im Text angegebene Datum. Zahlungsbehauptung und Zahlungszusage verstehen es als
    /// Zahlungstermin (z. B. Zieldatum); für sie wird im selben Satz nach einem Datum gesucht:
    /// zuerst ab der Fundstelle bis zum Satzende, sonst davor.
    /// </summary>
    private static DateTime? GenanntesDatum(string code, string text, Match m, DateTime? maildatum)
    {
        // Other codes never carry a date.
        if (code != Zahlungsbehauptung && code != "zahlungszusage_erwaehnt") return null;

        var (von, bis) = Satz(text, m.Index, m.Index + m.Length);
        // The slice starts at the match, so a date inside the match counts. After the match the
        // nearest date is the first valid one. Before the match it is the last valid one, the date
        // closest to the hit. Invalid dates such as "31.02." are skipped, and the next one is
        // used.
        return Alle(DatumImText, text[m.Index..bis])
                .Select(d => Lies(d, maildatum)).FirstOrDefault(d => d is not null)
            ?? Alle(DatumImText, text[von..m.Index])
                .Select(d => Lies(d, maildatum)).LastOrDefault(d => d is not null);
    }

    private static DateTime? Lies(Match d, DateTime? maildatum)
    {
        int tag, monat, jahr;
        if (d.Groups["ijahr"].Success)            // ISO JJJJ-MM-TT
        {
            jahr  = int.Parse(d.Groups["ijahr"].Value,  CultureInfo.InvariantCulture);
            monat = int.Parse(d.Groups["imonat"].Value, CultureInfo.InvariantCulture);
            tag   = int.Parse(d.Groups["itag"].Value,   CultureInfo.InvariantCulture);
        }
        else
        {
            tag   = int.Parse(d.Groups["tag"].Value,   CultureInfo.InvariantCulture);
            monat = int.Parse(d.Groups["monat"].Value, CultureInfo.InvariantCulture);
            if (d.Groups["jahr"].Success)
            {
                jahr = int.Parse(d.Groups["jahr"].Value, CultureInfo.InvariantCulture);
                // Two-digit years are read as 20xx: "26" becomes 2026.
                if (d.Groups["jahr"].Value.Length == 2) jahr += 2000;          // "22.05.26"
            }
            else if (maildatum is { } md)
            {
                // Ohne Jahresangabe: das Jahr des Maildatums; liegt der so gebildete Tag mehr als
                // 31 Tage vor dem Maildatum, ist das Datum für das Folgejahr gemeint.
                jahr = md.Year;
                // Example: a mail dated 2026-12-20 says "05.01.". 2026-01-05 lies before
                // 2026-11-19, so the result is 2027-01-05. For a mail dated 2026-05-20 that says
                // "10.05.", the year stays 2026. Gueltig runs first so that "31.02." cannot throw
                // in the constructor.
                if (Gueltig(jahr, monat, tag) && new DateTime(jahr, monat, tag) < md.Date.AddDays(-31))
                    jahr++;
            }
            else return null;
        }
        return Gueltig(jahr, monat, tag) ? new DateTime(jahr, monat, tag) : null;
    }

    /// <summary>
    /// The order of the checks matters: DateTime.DaysInMonth throws for a month outside 1–12 or a
    /// year outside its range, so both are tested first.
    /// </summary>
    private static bool Gueltig(int jahr, int monat, int tag) =>
        jahr >= 1900 && jahr <= 2200 && monat is >= 1 and <= 12 && tag >= 1
        && tag <= DateTime.DaysInMonth(jahr, monat);

    // ───────────────────────────── Hilfen ─────────────────────────────

    /// <summary>
    /// Die Absätze der Mail vor dem ersten Zitatkopf ("Am ... schrieb ...") oder einem bekannten
    /// Weiterleitungs- bzw. Antwort-Verlauf; aus dem Verlauf wird kein Hinweis gelesen.
    /// Zitierte Zeilen (">") zählen nicht.
    /// </summary>
    private static IEnumerable<string> OhneVerlauf(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        // Mehr als HoechstZeichenText wird nicht ausgewertet.
        if (text.Length > HoechstZeichenText)
            text = text.Substring(0, HoechstZeichenText);
        // CRLF and lone CR become LF first, so Split sees one kind of line break.
        var zeilen = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var absatz = new StringBuilder();
        for (var i = 0; i < zeilen.Length; i++)
        {
            var z = zeilen[i];
            // Eine "Von:"-Zeile beginnt nur dann einen Verlauf, wenn in den zwei folgenden Zeilen
            // eine "Gesendet:"- oder "Datum:"-Zeile steht.
            if (Passt(VerlaufBeginn, z)) break;
            // Range counts at most the lines that remain, so on the last line it is empty and
            // never indexes past the array. A lone "Von:" line is kept as ordinary text.
            if (Passt(KopfVon, z) && Enumerable.Range(i + 1, Math.Min(2, zeilen.Length - i - 1))
                    .Any(k => Passt(KopfGesendet, zeilen[k]))) break;
            // Quoted lines are skipped without ending the paragraph, so text around them joins
            // into one paragraph.
            if (z.TrimStart().StartsWith('>')) continue; // Zitat-Zeile
            // A blank line ends a paragraph. Blank lines in a row produce no empty paragraphs.
            if (z.Trim().Length == 0)
            {
                if (absatz.Length > 0) yield return Einzeilig(absatz.ToString());
                absatz.Clear();
            }
            else absatz.Append(' ').Append(z);
        }
        // The last paragraph has no blank line after it and is emitted here.
        if (absatz.Length > 0) yield return Einzeilig(absatz.ToString());
    }

    /// <summary>Leerraum und Steuerzeichen werden zu je einem Leerzeichen zusammengefasst, an den Rändern entfernt.</summary>
    private static string Einzeilig(string text)
    {
        var o = new StringBuilder(text.Length);
        var leer = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                // Leading whitespace is dropped because o is still empty. Runs collapse to one
                // space, and TrimEnd removes a trailing one. "  a\t\n b " becomes "a b".
                if (!leer && o.Length > 0) o.Append(' ');
                leer = true;
            }
            else { o.Append(c); leer = false; }
        }
        return o.ToString().TrimEnd();
    }

    /// <summary>
    /// Der einzeilige Ausschnitt um den Treffer, höchstens <see cref="HoechstZeichenAuszug"/>
    /// Zeichen, mit "…", wo er gegenüber dem Text gekürzt ist.
    /// </summary>
    private static string Auszug(string text, int index, int laenge)
    {
        // A source that fits is returned whole, without "…".
        if (text.Length <= HoechstZeichenAuszug) return text;
        // 198 leaves room for a leading and a trailing "…".
        var platz = HoechstZeichenAuszug - 2; // Raum für die "…"-Zeichen
        laenge = Math.Min(laenge, platz);
        // This centres the match. Example: 500 characters, match at 300 with length 20: rand
        // (198-20)/2 = 89, window 211..409.
        var rand = (platz - laenge) / 2;
        var von = Math.Max(0, index - rand);
        var bis = Math.Min(text.Length, von + platz);
        // If the window hits the end of the text, it is shifted back so it still holds platz
        // characters. Example: 500 characters, match at 480 with length 20: rand 89, first von
        // 391, bis 500, then von 302.
        von = Math.Max(0, bis - platz);
        var a = text[von..bis].Trim();
        if (von > 0) a = "…" + a;
        if (bis < text.Length) a += "…";
        return a.Length > HoechstZeichenAuszug ? a[..HoechstZeichenAuszug] : a;
    }

    /// <summary>
    /// Der Satzteil um den Treffer: nach links bis zum letzten, nach rechts bis zum ersten
    /// Satzende, Komma oder Semikolon.
    /// </summary>
    private static (int Von, int Bis) Satzteil(string text, int von, int bis)
    {
        while (von > 0 && !IstSatzende(text, von - 1) && text[von - 1] is not (',' or ';')) von--;
        bis = Math.Max(bis, von);
        while (bis < text.Length && !IstSatzende(text, bis) && text[bis] is not (',' or ';')) bis++;
        return (von, bis);
    }

    /// <summary>
    /// Der Satz um den Treffer: nach links bis zum letzten, nach rechts bis zum ersten Satzende.
    /// Ein Punkt neben einer Ziffer (Datum, Zahl) gilt dabei nicht als Satzende.
    /// </summary>
    private static (int Von, int Bis) Satz(string text, int von, int bis)
    {
        while (von > 0 && !IstSatzende(text, von - 1)) von--;
        bis = Math.Max(bis, von);
        while (bis < text.Length && !IstSatzende(text, bis)) bis++;
        return (von, bis);
    }

    private static bool IstSatzende(string text, int i)
    {
        var c = text[i];
        if (c is '!' or '?') return true;
        if (c != '.') return false;
        // A dot next to a digit, as in "29. Mai" or "1.250,00", does not end a sentence.
        var ziffer = i > 0 && char.IsAsciiDigit(text[i - 1]);
        var danach = i + 1 < text.Length && char.IsAsciiDigit(text[i + 1]);
        if (ziffer || danach) return false;           // Datum oder Zahl
        // Otherwise a dot ends a sentence only before whitespace or at the end of the text, so
        // "example.com" stays in one sentence.
        return i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1]);
    }

    /// <summary>Alle Treffer; ein überschrittenes Zeitlimit zählt als kein Treffer.</summary>
    private static IEnumerable<Match> Alle(Regex regex, string text)
    {
        MatchCollection treffer;
        try
        {
            treffer = regex.Matches(text);
            // MatchCollection is evaluated lazily, so reading Count runs the whole search inside
            // this try. Without it a timeout would be thrown later, during enumeration, outside
            // the catch. On timeout every match is dropped, including those found before it.
            _ = treffer.Count; // erzwingt die Auswertung unter dem Zeitlimit
        }
        catch (RegexMatchTimeoutException) { return Array.Empty<Match>(); }
        return treffer;
    }

    private static bool Passt(Regex regex, string text)
    {
        // A timeout counts as no match. For Verneinung that means not negated, and for Bedingung
        // it means no condition.
        try { return regex.IsMatch(text); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>Beginn eines Verlaufs: Zitatkopf einer Antwort ("Am ... schrieb ...") oder Weiterleitung.</summary>
    private static readonly Regex VerlaufBeginn = new(
        @"^\s*(?:-{2,}\s*(?:Original\s+Message|Ursprüngliche\s+Nachricht|Urspruengliche\s+Nachricht|Forwarded\s+message|Weitergeleitete\s+Nachricht)\s*-{2,}" +
        @"|Am\s.{3,160}\sschrieb(?:\s*:|\s.*:)?" +
        @"|On\s.{3,200}\swrote(?:\s*:|\s.*:)?" +
        @"|(?:Von|From)\s*:.*\b(?:Gesendet|Sent|Datum|Date)\s*:.*)\s*$",
        O, Zeitgrenze);
    /// <summary>
    /// KopfVon and KopfGesendet cover a header spread over several lines. VerlaufBeginn covers
    /// "Von: … Gesendet: …" on one line.
    /// </summary>
    private static readonly Regex KopfVon      = new(@"^\s*(?:Von|From)\s*:",               O, Zeitgrenze);
    private static readonly Regex KopfGesendet = new(@"^\s*(?:Gesendet|Sent|Datum|Date)\s*:", O, Zeitgrenze);

    /// <summary>Verneinungswörter.</summary>
    private static readonly Regex Verneinung = new(
        @"\b(?:nicht|noch\s+nicht|nie|kein|keine|keinen|not|never|no|yet\s+to)\b|n't\b",
        O, Zeitgrenze);

    /// <summary>Wörter, die auf ein künftiges Geschehen weisen.</summary>
    private static readonly Regex Zukunft = new(
        @"\b(?:wird|werden|werde|will|shall|going\s+to|soon|bald|morgen|tomorrow)\b",
        O, Zeitgrenze);

    /// <summary>
    /// Checked only in the clause before a claim match, never in the match itself.
    /// </summary>
    private static readonly Regex Bedingung = new(
        @"\b(?:falls|wenn|sofern|ob|if|whether|unless)\b",
        O, Zeitgrenze);

    /// <summary>Datum mit Punkt (22.05.26, 22.05.2026) oder ISO (2026-05-22) im Text.</summary>
    private static readonly Regex DatumImText = new(
        @"(?<![\d.,])(?<tag>\d{1,2})\.(?<monat>\d{1,2})\.(?:(?<jahr>\d{4}|\d{2})(?!\d|[.,]\d))?" +
        @"|(?<!\d)(?<ijahr>\d{4})-(?<imonat>\d{2})-(?<itag>\d{2})(?!\d)",
        O, Zeitgrenze);
}
