/*
 * Classifies a mail from subject, body and sender address into one of three verdicts. A definite
 * non-receipt sets IstSicherKeinBeleg, a receipt found in the text sets IstBelegImText and carries
 * extracted fields, and an undecided verdict carries only a reason. Beurteile normalises subject
 * and body, takes the sender host and tests rules in a fixed order: refunds first, then a
 * payment-provider branch keyed on the sender domain, then generic invoice fields, then per-sender
 * notice patterns. Anything left over falls through to undecided. All regexes share one option set
 * and a 500 ms timeout, and a timeout inside the rule chain becomes an undecided verdict rather
 * than an exception.
 */
using System;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Deterministische Vordeutung von Mailtexten. Sie trifft absichtlich nur bei
/// klaren und nachweisbaren Mustern eine Entscheidung. Unbekannte Mails gehen
/// weiter an die lokale KI oder sicher an den Nutzer.
/// </summary>
public static class RadarMailTriageRegeln
{
    /// <summary>
    /// NonBacktracking keeps match time linear in the input length, and IgnoreCase with
    /// CultureInvariant makes matching independent of the current culture; the four patterns and
    /// both whitespace collapses use this set.
    /// </summary>
    private const RegexOptions Optionen =
        RegexOptions.IgnoreCase
        | RegexOptions.CultureInvariant
        | RegexOptions.NonBacktracking;

    /// <summary>
    /// Per-match timeout shared by every regex call in this class; exceeding it raises
    /// RegexMatchTimeoutException, which Beurteile catches.
    /// </summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Matches the sentence 'Sie haben &lt;amount&gt; &lt;currency&gt; an &lt;merchant&gt;
    /// gezahlt'. The amount must start with a digit followed by up to 20 digits, dots or commas.
    /// The currency accepts symbol or code forms, and the merchant group takes 1 to 100 characters
    /// before 'gezahlt'.
    /// </summary>
    private static readonly Regex Zahlung = new Regex(
        @"Sie\s+haben\s+(?<betrag>\d[\d.,]{0,20})\s*(?<waehrung>€\s*(?:EUR)?|EUR|\$\s*(?:USD)?|USD|CHF|£\s*(?:GBP)?|GBP)\s+an\s+(?<haendler>.{1,100}?)\s+gezahlt\b",
        Optionen, Zeitlimit);

    /// <summary>
    /// The code after 'Transaktionscode:' starts with a letter or digit followed by 5 to 50
    /// letters, digits or hyphens, so it is at least 6 characters long.
    /// </summary>
    private static readonly Regex Transaktion = new Regex(
        @"Transaktionscode\s*:\s*(?<nr>[A-Za-z0-9][A-Za-z0-9-]{5,50})",
        Optionen, Zeitlimit);

    /// <summary>
    /// Only presence is tested: an invoice-number label in German or English, an optional colon,
    /// then at least one letter or digit; nothing is captured.
    /// </summary>
    private static readonly Regex BelegNummer = new Regex(
        @"\b(?:rechnung(?:s)?[\s-]*(?:nr\.?|nummer)|invoice\s*(?:no\.?|number))\s*:?\s*[A-Za-z0-9]",
        Optionen, Zeitlimit);

    /// <summary>
    /// A total label must be followed by a number within 20 non-digit characters, e.g.
    /// 'gesamtbetrag: 12,50' matches while the label alone does not.
    /// </summary>
    private static readonly Regex BelegSumme = new Regex(
        @"(?:gesamtbetrag|rechnungsbetrag|amount\s*due|grand\s*total)\D{0,20}\d[\d.,]*",
        Optionen, Zeitlimit);

    /// <summary>
    /// Returns on the first rule that fires, so the order below decides precedence; e.g. a refund
    /// mail whose subject also announces a completed payment is still undecided.
    /// </summary>
    public static RadarMailTriageUrteil Beurteile(string betreff, string text, string absender)
    {
        // Empty bodies and bodies over 200,000 characters are left undecided before any regex
        // runs.
        if (string.IsNullOrWhiteSpace(text)) return Unklar("Kein Mailtext für ein lokales Urteil vorhanden.");
        if (text.Length > 200_000) return Unklar("Der Mailtext ist für die lokale Triage zu lang; weitere Prüfung nötig.");

        try
        {
            // A null subject becomes empty. After normalising, every signal string below must be
            // written in lowercase with umlauts spelled out, like 'rueckzahlung'.
            var titel = Normalisiere(betreff ?? string.Empty);
            var inhalt = Normalisiere(text);
            // An unparsable sender leaves the host empty, which no domain rule matches, so only
            // sender-independent rules can decide.
            var host = MailAddress.TryCreate(absender, out var adresse) ? adresse.Host.ToLowerInvariant() : "";

            // Zuerst Erstattungsbelege erkennen: Sie werden nicht als
            // Rechnung gewertet, sondern bleiben zur weiteren Prüfung.
            if (Enthaelt(titel, "rueckzahlung", "refund", "gutschrift", "erstattung")
                || Enthaelt(inhalt, "deine rueckzahlung", "ihre rueckzahlung", "rueckzahlung wurde", "rueckzahlung abgeschlossen"))
                return Unklar("Rückzahlung oder Gutschrift: Finanzbeleg erhalten und zugehörige Rechnung weiter prüfen.");

            // Allgemeine Belegfelder sind für unbekannte Muster bewusst nicht
            // appspezifisch hart verdrahtet.
            var konkreterBeleg = BelegNummer.IsMatch(inhalt) && BelegSumme.IsMatch(inhalt);

            // PayPal: Autorisierungen und Bestellungen mit ausstehendem Geldeinzug
            // sind keine Zahlungsbelege. Erst der abgeschlossene Beleg genügt.
            if (DomaenePasst(host, "paypal.de") || DomaenePasst(host, "paypal.com"))
            {
                // Both pending-payment cases apply only without concrete invoice fields; an
                // authorisation mail that also has an invoice number and a total reaches the
                // generic-fields rule instead.
                if (!konkreterBeleg && Enthaelt(inhalt, "autorisiert")
                    && Enthaelt(inhalt, "ausstehend", "noch nicht abgeschlossen"))
                    return KeinBeleg("Nur eine Zahlungsautorisierung; die Zahlung ist noch ausstehend. Noch kein abgeschlossener Zahlungsbeleg.");

                if (!konkreterBeleg && inhalt.Contains("bestellung", StringComparison.Ordinal)
                    && inhalt.Contains("geld wird erst eingezogen", StringComparison.Ordinal))
                    return KeinBeleg("Bestellung mit ausstehendem Geldeinzug; noch kein abgeschlossener Zahlungsbeleg.");

                // A completed-payment subject ends in this block with either a text receipt or an
                // undecided verdict and never reaches the later rules.
                if (titel.Contains("beleg fuer ihre zahlung an", StringComparison.Ordinal))
                {
                    // Matching runs on the raw body with only whitespace collapsed, so the
                    // merchant keeps its original case and umlauts and the currency symbols stay
                    // intact.
                    var klartext = Regex.Replace(text, @"\s+", " ", Optionen, Zeitlimit);
                    var zahlung = Zahlung.Match(klartext);
                    var transaktion = Transaktion.Match(klartext);
                    // Both the payment sentence and the transaction code must be found; if either
                    // is missing, the result is the undecided verdict below.
                    if (zahlung.Success && transaktion.Success)
                    {
                        // Amount and currency are reparsed by feeding a synthetic line to
                        // FeldExtraktion.Lies, e.g. '12,50' and '€' become 'Gesamtbetrag 12,50 €'.
                        // The transaction code fills the invoice-number field, and the date comes
                        // from a second pass over the whole collapsed body.
                        var felder = FeldExtraktion.Lies("Gesamtbetrag " + zahlung.Groups["betrag"].Value + " " + zahlung.Groups["waehrung"].Value);
                        if (felder.Betrag.HasValue && !string.IsNullOrWhiteSpace(felder.Waehrung))
                            return new RadarMailTriageUrteil
                            {
                                IstBelegImText = true,
                                Begruendung = "Abgeschlossener PayPal-Zahlungsbeleg mit Betrag, Händler und Transaktionscode im Mailtext; keine verifizierte Händlerrechnung.",
                                Felder = new RechnungsFelder
                                {
                                    Lieferant = zahlung.Groups["haendler"].Value.Trim(),
                                    RechnungsNr = transaktion.Groups["nr"].Value,
                                    RechnungsDatum = FeldExtraktion.Lies(klartext).RechnungsDatum,
                                    Betrag = felder.Betrag,
                                    Waehrung = felder.Waehrung
                                }
                            };
                    }
                    return Unklar("PayPal-Zahlungsbeleg angekündigt, aber abgeschlossene Zahlung, Betrag oder Transaktionscode nicht eindeutig nachgewiesen.");
                }
            }

            // Generic invoice fields decide after the payment-provider branch but before the
            // notice rules, so a notice carrying both an invoice number and a total is never
            // marked as a definite non-receipt.
            if (konkreterBeleg)
                return Unklar("Konkrete Rechnungsfelder vorhanden; prüfen, ob das Dokument im Text oder im Portal liegt.");

            // Supabase-Kontohinweise enthalten Billing-Links, aber keine Rechnung.
            if (DomaenePasst(host, "supabase.com"))
            {
                // Each sender-specific rule needs a subject signal and a body signal together; one
                // matching phrase alone never yields a definite non-receipt.
                if (Enthaelt(titel, "exceeded its usage quota", "restrictions are applied")
                    && Enthaelt(inhalt, "quota", "usage limit"))
                    return KeinBeleg("Supabase-Nutzungslimit oder Kontobeschränkung; der Billing-Link bietet ein Upgrade, keine konkrete Rechnung.");

                if (Enthaelt(titel, "going to be paused", "has been paused")
                    && Enthaelt(inhalt, "inactivity", "activity"))
                    return KeinBeleg("Supabase-Projekt wird wegen Inaktivität pausiert; keine konkrete Rechnung angekündigt.");
            }

            if (DomaenePasst(host, "anthropic.com") && titel.Contains("subscription", StringComparison.Ordinal)
                && Enthaelt(titel, "canceled", "cancelled") && Enthaelt(inhalt, "successfully canceled", "successfully cancelled"))
                return KeinBeleg("Abonnementkündigung; der Link führt zu Billing-Einstellungen, keine Rechnung angekündigt.");

            if (DomaenePasst(host, "stripe.com") && titel.Contains("webhook", StringComparison.Ordinal)
                && Enthaelt(titel, "uebertragungsprobleme", "delivery failure") && Enthaelt(inhalt, "webhook", "endpunkt"))
                return KeinBeleg("Stripe-Webhook-Zustellproblem; Rechnungen werden nur als mögliche Ereignisse erwähnt.");

            if (DomaenePasst(host, "ebay.de") || DomaenePasst(host, "ebay.com"))
            {
                if (titel.Contains("nicht erhalten", StringComparison.Ordinal)
                    && Enthaelt(inhalt, "grundsatz zu gebuehrengutschriften", "anfrage ihres kaeufers"))
                    return KeinBeleg("eBay-Käuferanfrage wegen nicht erhaltener Ware; der Gebühren-Grundsatz ist kein Rechnungsdokument.");
            }

            if (DomaenePasst(host, "microsoft.com"))
            {
                if (titel.Contains("rechnung im ueberblick", StringComparison.Ordinal) && inhalt.Contains("tutorial", StringComparison.Ordinal))
                    return KeinBeleg("Azure-Rechnungstutorial; erklärt Rechnungen allgemein, enthält keine konkrete Rechnung.");
                if (titel.Contains("cloudkosten mithilfe von tools", StringComparison.Ordinal) && Enthaelt(inhalt, "kostenwarnungen", "kostenmanagement"))
                    return KeinBeleg("Azure-Kostenmanagement-Anleitung; keine konkrete Rechnung angekündigt.");
                if (titel.Contains("willkommen", StringComparison.Ordinal) && titel.Contains("azure", StringComparison.Ordinal)
                    && inhalt.Contains("free account", StringComparison.Ordinal))
                    return KeinBeleg("Begrüßung zum kostenlosen Azure-Konto; Startguthaben ist keine Rechnung.");
                if (titel.Contains("kostenlose", StringComparison.Ordinal) && titel.Contains("ausprobieren", StringComparison.Ordinal)
                    && Enthaelt(inhalt, "kostenlose dienste", "kostenlosen dienste"))
                    return KeinBeleg("Azure-Werbung für kostenlose Dienste; keine konkrete Rechnung angekündigt.");
                if (titel.Contains("upgrade", StringComparison.Ordinal) && titel.Contains("azure", StringComparison.Ordinal)
                    && Enthaelt(inhalt, "gutschrift", "kostenloser zugriff", "kostenloses azure", "testversion"))
                    return KeinBeleg("Azure-Testphase oder Upgrade-Hinweis; noch keine konkrete Rechnung angekündigt.");
            }

            // No rule fired, so the verdict carries no flag, only a reason.
            return Unklar("Kein eindeutiges lokales Urteil; Mailtext und mögliche Rechnungslinks weiter prüfen.");
        }
        catch (RegexMatchTimeoutException)
        {
            return Unklar("Die lokale Mail-Triage hat ihr Zeitlimit erreicht; der Fall bleibt zur Prüfung erhalten.");
        }
    }

    /// <summary>
    /// Undecided verdict: only the reason is set and both flags keep the defaults of
    /// RadarMailTriageUrteil.
    /// </summary>
    private static RadarMailTriageUrteil Unklar(string grund) => new() { Begruendung = grund };
    private static RadarMailTriageUrteil KeinBeleg(string grund) => new()
    {
        IstSicherKeinBeleg = true,
        Begruendung = grund
    };

    /// <summary>
    /// Matches the domain or any subdomain: 'mail.example.com' matches 'example.com' because of the
    /// leading dot, but 'badexample.com' does not. The host is already lowercase, so ordinal
    /// comparison suffices.
    /// </summary>
    private static bool DomaenePasst(string host, string domaene)
        => host.Equals(domaene, StringComparison.Ordinal)
        || host.EndsWith("." + domaene, StringComparison.Ordinal);

    /// <summary>
    /// True as soon as any signal occurs as a substring, false when none does or none is given;
    /// ordinal comparison works because both sides are lowercase.
    /// </summary>
    private static bool Enthaelt(string text, params string[] signale)
    {
        foreach (var signal in signale)
            if (text.Contains(signal, StringComparison.Ordinal)) return true;
        return false;
    }

    private static string Normalisiere(string text)
    {
        // Lowercases invariantly, spells out umlauts and sharp s, and removes zero-width and
        // joiner characters that would split a signal word; e.g. 'Rückzahlung' becomes
        // 'rueckzahlung'.
        var klein = text.ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Replace("\u200B", "").Replace("\u200C", "").Replace("\u200D", "")
            .Replace("\u034F", "")
            .Replace("\uFEFF", "");
        // Collapses every whitespace run, including line breaks, to one space and trims, so
        // multiword signals still match across wrapped lines.
        return Regex.Replace(klein, @"\s+", " ", Optionen, Zeitlimit).Trim();
    }
}
