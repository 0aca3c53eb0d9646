/*
 * Decides whether a mail attachment is an invoice and sorts it into three levels, and separately
 * picks mail links that may lead to an invoice. Beurteile normalises text, file name, subject and
 * sender to lowercase with umlauts spelled out, and collects human-readable signal strings. It
 * then runs tests in a fixed order: contradiction with the XML's stated document type, structured
 * credit note, structured invoice, unreadable XML, empty text, contract file names, dunning words,
 * credit words, excluded document types in the head, and finally the combination of invoice word,
 * document number and amount. The first test that decides returns a RechnungsUrteil carrying the
 * signals gathered so far. XmlRechnungsLeser turns UBL and CII roots into fields and flags, and
 * RechnungsLinkErkennung filters HTML anchors by hint words, veto words and social-network hosts.
 */
using System.Text.RegularExpressions;
using BribeRio.SharedModels.Formulatoren;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Entscheidet, ob ein Dokument eine Rechnung ist. Es gibt drei Stufen: <b>sicher</b> (strukturierte
/// E-Rechnung oder Rechnungsbegriff mit Belegnummer und Betrag), <b>unsicher</b> (Signale, aber
/// kein eindeutiger Nachweis) und <b>keine Rechnung</b>.
///
/// <para>Regeln hier sind Regex-Muster mit <c>(?&lt;=…)</c>/<c>(?!…)</c> gegen Vokabular-Kollision.</para>
/// </summary>
public static class RechnungsErkennung
{
    /// Länge des Kopfbereichs, in dem nach Dokumentart-Begriffen gesucht wird.
    private const int TitelBereichZeichen = 200;

    /// Version der etablierten Regelschicht für die Quoten-Auswertung: steigt bei jeder Regeländerung.
    public const string RegelwerkVersion = "radar-v2-2026-09-05";

    /// <summary>
    /// Beurteilt ein Dokument nach strukturiertem XML, Dateiname, Mail-Angaben und gelesenem Text.
    /// </summary>
    public static RechnungsUrteil Beurteile(RechnungsMerkmale merkmale)
    {
        // Only a null merkmale throws; null string properties become empty through Vereinheitliche
        // or string concatenation, so the patterns below never receive null.
        ArgumentNullException.ThrowIfNull(merkmale);
        var signale = new List<string>();
        // All later matching runs on these lowercase copies, which is why every pattern spells
        // umlauts as ae/oe/ue/ss; merkmale.Text stays raw for the XML reader and FeldExtraktion.
        var text = Vereinheitliche(merkmale.Text);
        var datei = Vereinheitliche(merkmale.Dateiname);
        var betreff = Vereinheitliche(merkmale.MailBetreff);
        var absender = Vereinheitliche(merkmale.MailAbsender + " " + merkmale.MailAbsenderName);

        // Plain substring test, so longer words such as "rechnungskopie" or "invoices" also count.
        var signalBetreff = Regex.IsMatch(betreff, "rechnung|invoice|facture|factuur|receipt|quittung");
        // A non-letter or the start must precede the word, so "re_2024.pdf" and "inv-77.pdf" match
        // while "pre_1.pdf" or "vorrechnung.pdf" do not.
        var signalDatei = Regex.IsMatch(datei, @"(?:^|[^a-z])(?:rechnung|invoice|facture|factuur|receipt|quittung|inv[-_ ]|re[-_ ]\d)");
        // The word must be bordered by non-letters on both sides, e.g. "billing@..." matches
        // because "@" follows, "rebilling" does not.
        var signalAbsender = Regex.IsMatch(absender, @"(?:^|[^a-z])(?:billing|invoice|rechnung|facturation)(?:[^a-z]|$)");
        if (signalBetreff)
        {
            signale.Add("Betreff nennt Rechnung oder Quittung");
        }
        if (signalDatei)
        {
            signale.Add("Dateiname nennt Rechnung oder Quittung");
        }
        if (signalAbsender)
        {
            signale.Add("Absender nennt Rechnungsversand");
        }
        // The classifier flag only adds a signal; by itself it can reach Unsicher but never
        // SicherRechnung.
        if (merkmale.MailAlsRechnungEingestuft)
        {
            signale.Add("Mail als Rechnung eingestuft");
        }

        // The cut is taken on the normalised text, so expanded umlauts use up part of the 200
        // characters.
        var kopf = text.Length > TitelBereichZeichen ? text[..TitelBereichZeichen] : text;
        // For text that does not start with "<" Lies returns the default result with both flags
        // false and no Hinweis, so the two XML checks below are skipped.
        var xml = XmlRechnungsLeser.Lies(merkmale.Text);
        // Visible text is passed as null, so only the XML's own contradiction and the file name
        // are checked here. A contradiction outranks everything, even a complete structured
        // invoice, and yields Unsicher.
        if (PruefeDokumentartWiderspruch(null, merkmale.Dateiname, merkmale.Text) is string widerspruch)
        {
            signale.Add(widerspruch);
            return new(RechnungsStufe.Unsicher, widerspruch, signale);
        }
        // Ergebnis never sets IstRechnung together with IstGutschrift, so a structured credit note
        // always lands here as Unsicher.
        if (xml.IstGutschrift)
        {
            signale.Add("Strukturierte Gutschrift");
            return new(RechnungsStufe.Unsicher,
                "Strukturierte Gutschrift — gehoert geprueft, nicht verworfen.", signale);
        }
        // The only structured route to green: accepted type, number, supplier, amount and currency
        // present and no contradiction.
        if (xml.IstRechnung)
        {
            signale.Add("E-Rechnung strukturiert gelesen");
            return new(RechnungsStufe.SicherRechnung,
                "Strukturierte E-Rechnung — Felder wurden exakt gelesen.", signale);
        }
        // Text that looks like XML, or any .xml file name, that did not yield a full invoice or
        // credit note stops here as Unsicher, so XML never reaches the plain-text rules below; the
        // reader's Hinweis is shown when it has one.
        if (text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<') || datei.EndsWith(".xml", StringComparison.Ordinal))
        {
            signale.Add("XML konnte nicht als vollstaendige E-Rechnung gelesen werden");
            return new(RechnungsStufe.Unsicher, xml.Hinweis
                ?? "XML ohne vollstaendigen Rechnungsnachweis — bitte pruefen.", signale);
        }
        // Empty or whitespace-only text is never judged KeineRechnung, even without any signal; it
        // always needs a look.
        if (string.IsNullOrWhiteSpace(text))
        {
            signale.Add("kein lesbarer Text");
            if (merkmale.MailAlsRechnungEingestuft)
            {
                signale.Add("Mail als Rechnung eingestuft");
            }
            if (betreff.Contains("rechnung", StringComparison.Ordinal))
            {
                signale.Add("Betreff nennt Rechnung");
            }
            return new(RechnungsStufe.Unsicher,
                "Kein lesbarer Text — vermutlich ein Scan. Muss angesehen werden.", signale);
        }
        // Anhang mit Vertragsnamen: AGB, Widerruf, Datenschutz gelten nur dann nicht als Rechnung,
        // wenn der Inhalt nicht selbst nach Beleg/Betrag aussieht.
        if (Regex.IsMatch(datei, @"(?:^|[-_ .])(?:agb|widerruf(?:sbelehrung)?|datenschutz(?:erklaerung)?|privacy[-_ ]policy|terms[-_ ]and[-_ ]conditions)(?:[-_ .]|$)"))
        {
            // The file name pattern needs "-", "_", ".", space or the string edges around the
            // word, so "agb.pdf" or "shop_datenschutz.pdf" match but "magb.pdf" does not.
            signale.Add("Bekannter Dateiname fuer Vertragsunterlagen");
            // Content counts as invoice-like if any line starts with an invoice word (multiline
            // ^), or if a document number is found and FeldExtraktion reads an amount; then the
            // result is Unsicher instead of KeineRechnung.
            var istRechRaten = Regex.IsMatch(text, @"(?m)^\s*(?:rechnung|invoice|facture|factuur)\b")
                || (NummerMuster.IsMatch(text) && FeldExtraktion.Lies(merkmale.Text).Betrag.HasValue);
            return new(istRechRaten ? RechnungsStufe.Unsicher : RechnungsStufe.KeineRechnung,
                istRechRaten
                    ? "Dateiname nennt Vertragsunterlagen, Inhalt nennt eine Rechnung — bitte pruefen."
                    : "Dateiname und Inhalt sprechen fuer Vertragsunterlagen, keine Rechnung.",
                signale);
        }
        // Mahnung geht vor der Rechnungsprüfung: eine Mahnung ist keine Rechnung, sie gehört geprüft.
        foreach (var wort in MahnungWoerter)
        {
            // Ordinal substring search in the head only, so the word also matches inside longer
            // words, and a dunning word further down the text does not trigger. Because this loop
            // runs first, a head naming both dunning and credit is reported as dunning.
            if (kopf.Contains(wort, StringComparison.Ordinal))
            {
                signale.Add($"Mahnungsbegriff: {wort}");
                return new(RechnungsStufe.Unsicher,
                    "Sieht nach einer Mahnung aus — dazu muesste eine Rechnung vorliegen.", signale);
            }
        }
        // Gutschrift und Storno werden nicht verworfen, sondern zur Prüfung gestellt.
        foreach (var wort in GutschriftWoerter)
        {
            // Same head-only substring test as for dunning words; the first listed word found
            // decides the signal text.
            if (kopf.Contains(wort, StringComparison.Ordinal))
            {
                signale.Add($"Gutschrift-/Stornobegriff: {wort}");
                return new(RechnungsStufe.Unsicher,
                    "Sieht nach Gutschrift oder Storno aus — gehoert geprueft, nicht verworfen.", signale);
            }
        }
        // Ausgeschlossene Dokumentarten gewinnen auf dem Kopf, nicht im Fließtext: „Bestellungen wie
        // Auftragsbestätigung und Rechnung" darf kein Angebot zur Rechnung erklären.
        foreach (var (wort, art) in AusschlussArten)
        {
            // The pairs are tried in array order and the first hit decides the label. The entry
            // "agb " carries a trailing space, so "agb" at the very end of the head or before
            // punctuation does not match.
            if (kopf.Contains(wort, StringComparison.Ordinal))
            {
                signale.Add($"Dokumentart im Kopf: {art}");
                return new(RechnungsStufe.KeineRechnung, $"Dokumentart ist {art}, keine Rechnung.", signale);
            }
        }

        // "rechnung" and "invoice" match anywhere, also inside words such as "rechnungsadresse",
        // while facture/factuur need word boundaries; the whole text is searched, not only the
        // head.
        var nennt = text.Contains("rechnung", StringComparison.Ordinal)
                    || text.Contains("invoice", StringComparison.Ordinal)
                    || Regex.IsMatch(text, @"\b(?:facture|factuur)\b");
        // A receipt word can only lift the result to Unsicher; it plays no part in the green test.
        var quittung = Regex.IsMatch(text, @"\b(?:receipt|quittung|zahlungsbestaetigung|payment confirmation)\b");

        // Belegnummer: Muster im Text oder eine ausgelesene Rechnungsnummer.
        var nummer = NummerMuster.IsMatch(text);
        // FeldExtraktion reads the raw text; a read invoice number sets nummer even when
        // NummerMuster finds nothing.
        var felder = FeldExtraktion.Lies(merkmale.Text);
        if (!string.IsNullOrWhiteSpace(felder.RechnungsNr))
        {
            nummer = true;
        }

        // Betrag: nur ein ausgelesener Betrag zählt.
        var betrag = felder.Betrag.HasValue;

        if (nennt)
        {
            signale.Add("nennt Rechnung");
        }
        if (nummer)
        {
            signale.Add("Belegnummer");
        }
        if (betrag)
        {
            signale.Add("Betrag");
        }

        // All three must hold. Example: "Rechnung Nr. 2024-001" with an extracted amount is green;
        // the same text without an amount falls through to Unsicher because nennt is true.
        if (nennt && nummer && betrag)
        {
            return new(RechnungsStufe.SicherRechnung, "Rechnung mit Belegnummer und Betrag.", signale);
        }
        // Quittung oder Mail-/Dateisignale allein sind ein Signal, kein Rechnungsnachweis.
        if (nennt || quittung || signalDatei || signalBetreff || signalAbsender || merkmale.MailAlsRechnungEingestuft)
        {
            // Any single weak signal is enough for Unsicher.
            return new(RechnungsStufe.Unsicher,
                "Rechnungs- oder Quittungssignal, aber kein eindeutiger Rechnungsnachweis — bitte pruefen.", signale);
        }
        // Reached only when no invoice or receipt word, no file, subject or sender signal and no
        // classifier flag exists; a number or amount alone ends here.
        return new(RechnungsStufe.KeineRechnung, "Keine Rechnungsmerkmale gefunden.", signale);
    }

    /// <summary>
    /// Returns a message when a structured invoice or credit note conflicts with the document type
    /// named by the XML itself, by the file name or by the visible head, otherwise null.
    /// </summary>
    public static string? PruefeDokumentartWiderspruch(string? sichtbarerText, string? dateiname, string? xml)
    {
        var strukturiert = XmlRechnungsLeser.Lies(xml);
        // A contradiction found inside the XML (CII process or document name) is returned
        // unchanged, before the file name is looked at.
        if (strukturiert.DokumentartWiderspruch is { } strukturierterWiderspruch)
        {
            return strukturierterWiderspruch;
        }
        // Without a structured invoice or credit note there is nothing to contradict, so file name
        // and visible text are ignored and the result is null.
        if (!strukturiert.IstRechnung && !strukturiert.IstGutschrift)
        {
            return null;
        }
        // The type word must start the name, optionally after a date-like prefix, e.g.
        // "2024-05-01_lieferschein.pdf" or "angebot12.pdf" match, while "rechnung_zum_angebot.pdf"
        // does not.
        var namensbezeichnung = Regex.Match(
            Vereinheitliche(dateiname),
            @"^(?:\d{4}[-_]\d{2}[-_]\d{2}[-_])?(?<art>lieferschein|delivery[-_ ]+note|packliste|packing[-_ ]+list|angebot|quotation|auftragsbestaetigung|bestellbestaetigung|order[-_ ]+confirmation)(?:[-_ .]|\d|$)");
        if (namensbezeichnung.Success)
        {
            return $"Widerspruch: Dateiname bezeichnet {namensbezeichnung.Groups["art"].Value}, "
                + "eingebettete XML eine Rechnung. Bitte Dokumentart prüfen.";
        }
        var sichtbar = Vereinheitliche(sichtbarerText);
        // Null or empty visible text gives an empty head, so the loop below finds nothing and the
        // result is null.
        var kopf = sichtbar[..Math.Min(sichtbar.Length, TitelBereichZeichen)];
        // The lookarounds demand whole words and reject hits followed by "nr", "nummer", "datum",
        // "number" or "reference", since those refer to another document instead of naming this
        // one's type.
        var muster = new Regex(
            @"(?<![a-z])(?<art>lieferschein|delivery[-_ ]+note|packliste|packing[-_ ]+list|angebot|quotation|auftragsbestaetigung|bestellbestaetigung|order[-_ ]+confirmation)(?![a-z]|\s*(?:nr\b|nummer\b|datum\b|number\b|reference\b))");
        foreach (Match treffer in muster.Matches(kopf))
        {
            // A hit is treated as a reference and skipped when an invoice word appears earlier in
            // the head or when it directly follows a phrase such as "siehe" or "zu unserem"; e.g.
            // "rechnung ... lieferschein" and "siehe angebot" both continue.
            var vorher = kopf[..treffer.Index];
            if (Regex.IsMatch(vorher, @"(?<![a-z])(?:rechnung|invoice|facture|factuur|quittung|receipt)(?![a-z])")
                || Regex.IsMatch(vorher, @"(?:zu\s+(?:unserem|ihrem|dem)|siehe|referenz|bezug|ref\.?|according\s+to)\s*$"))
            {
                continue;
            }
            // The first hit that is not a reference decides; later hits are not examined.
            return $"Widerspruch: Sichtbarer Dokumentkopf bezeichnet {treffer.Groups["art"].Value}, "
                + "eingebettete XML eine Rechnung. Bitte Dokumentart prüfen.";
        }
        return null;
    }

    /// <summary>
    /// Gutschrift/Storno ist keine Rechnung, wird aber nicht verworfen, sondern zur Prüfung gestellt.
    /// </summary>
    private static readonly string[] GutschriftWoerter =
        ["gutschrift", "storno", "credit note", "avoir", "creditnota", "refund"];

    /// <summary>
    /// Dokumentarten, die keine Rechnung sind — gewinnt gegen die Rechnungsbegriffe aus dem Fließtext
    /// („Bestellungen wie Auftragsbestätigung und Rechnung" ist ein Angebot, keine Rechnung).
    /// </summary>
    private static readonly KeyValuePair<string, string>[] AusschlussArten =
    [
        new("angebot", "Angebot"), new("kostenvoranschlag", "Kostenvoranschlag"), new("quotation", "Angebot"),
        new("lieferschein", "Lieferschein"), new("packliste", "Packliste"), new("delivery note", "Lieferschein"),
        new("auftragsbestaetigung", "Auftragsbestaetigung"), new("bestellbestaetigung", "Bestellbestaetigung"),
        new("versandbestaetigung", "Versandbestaetigung"),
        new("newsletter", "Werbung"), new("allgemeine geschaeftsbedingungen", "AGB"), new("agb ", "AGB"),
        new("terms and conditions", "AGB"), new("widerrufsbelehrung", "Widerrufsbelehrung"),
        new("auftragsverarbeitung", "Auftragsverarbeitungsvertrag"),
        new("datenschutzerklaerung", "Datenschutzerklaerung"), new("privacy policy", "Datenschutzerklaerung"),
        new("devis", "Angebot"), new("offerte", "Angebot"),
        new("bon de livraison", "Lieferschein"), new("pakbon", "Lieferschein"),
    ];

    /// Mahnungsbegriffe: eine Mahnung ist keine Rechnung.
    private static readonly string[] MahnungWoerter =
    [
        "mahnung", "zahlungserinnerung", "zahlungsaufforderung",
        "payment reminder", "rappel de paiement",
    ];

    /// Belegnummer: bekanntes Schlüsselwort (Deutsch/Englisch), optional Punkt und Doppelpunkt,
    /// danach mindestens drei Zeichen, von denen wenigstens eines eine Ziffer ist.
    private static readonly Regex NummerMuster = new(
        @"\b(?:rechnungs[- ]?(?:nummer|nr)|belegnummer|auftragsnummer|kundennummer|"
        + @"invoice\s*(?:number|no|id)|receipt\s*number|reference|number|nummer|nr|no|id)\.?\s*:?\s*"
        + @"(?=[a-z0-9\-/]*\d)[a-z0-9][a-z0-9\-/]{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// Betrag: deutsches Format mit Cent. Ohne Cent ist es eine Zahl, kein Betrag.
    private static readonly Regex BetragMuster = new(
        @"\b\d{1,3}(?:\.\d{3})*,\d{2}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex BetragMitWaehrungMuster = new(
        @"(?:(?:€|\$|£|\beur\b|\busd\b|\bgbp\b|\bchf\b)\s*\d{1,3}(?:[.,]\d{3})*[.,]\d{2})|(?:\d{1,3}(?:[.,]\d{3})*[.,]\d{2}\s*(?:€|\$|£|\beur\b|\busd\b|\bgbp\b|\bchf\b))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lowercases with the invariant culture first, so "Ä" and "ä" both become "ae"; then spells
    /// out umlauts and ß, e.g. "Rechnungsbestätigung" becomes "rechnungsbestaetigung". Null or
    /// empty input returns an empty string.
    /// </summary>
    private static string Vereinheitliche(string wert)
    {
        if (string.IsNullOrEmpty(wert))
        {
            return string.Empty;
        }
        // The output can be longer than the input because each umlaut becomes two characters; the
        // extra capacity is only an initial size and the builder grows as needed.
        var puffer = new System.Text.StringBuilder(wert.Length + 8);
        var kleingeschrieben = wert.ToLowerInvariant();
        for (var i = 0; i < kleingeschrieben.Length; i++)
        {
            var zeichen = kleingeschrieben[i];
            switch (zeichen)
            {
                case 'ä': puffer.Append("ae"); break;
                case 'ö': puffer.Append("oe"); break;
                case 'ü': puffer.Append("ue"); break;
                case 'ß': puffer.Append("ss"); break;
                default: puffer.Append(zeichen); break;
            }
        }
        return puffer.ToString();
    }
}

/// <summary>Ein Link aus der Mail, der womöglich auf ein Rechnungsdokument zeigt.</summary>
public sealed class RechnungsLink
{
    public RechnungsLink(string url, string linktext)
    {
        // Null arguments become empty strings, so readers of Url and Linktext never see null.
        this.Url = url ?? string.Empty;
        this.Linktext = linktext ?? string.Empty;
    }

    public string Url { get; }

    public string Linktext { get; }
}

/// <summary>
/// Sucht in einer Mail-Hülle die Links, hinter denen eine Rechnung liegen könnte — für Anbieter,
/// die die Rechnung nicht anhängen, sondern nur verlinken.
///
/// <para>Bewusst Text statt HTML-Parser: keine Abhängigkeit, und die Vorprüfung ist in zwei Sätzen erklärt.</para>
/// </summary>
public static class RechnungsLinkErkennung
{
    /// <summary>
    /// Linktext oder Adresse müssen eines dieser Wörter enthalten: „Rechnung", „Invoice", „Beleg",
    /// „Quittung" und rechnungsnahe Begriffe wie „Zahlungsdetails".
    /// </summary>
    private static readonly string[] Hinweise =
    [
        "rechnung", "invoice", "beleg", "receipt", "faktura", "quittung",
        "zahlungsdetails", "payment details", "billing", "abrechnung",
    ];

    /// <summary>Abbestellen, Bestätigen, Einstellungen, Löschen: keine Rechnung.</summary>
    private static readonly string[] Verboten =
    [
        "abmelden", "unsubscribe", "opt-out", "optout", "abbestellen",
        "bestaetigen", "confirm", "verify", "activate", "aktivieren",
        "loeschen", "delete",
        "widerruf", "impressum", "datenschutz", "privacy", "agb", "terms",
        "einstellungen", "preferences",
    ];

    /// <summary>
    /// Links auf soziale Netzwerke gelten nie als Rechnungslink, auch wenn Linktext oder Pfad
    /// ein Hinweiswort enthalten.
    /// </summary>
    private static readonly string[] SozialeNetze =
    [
        "twitter.com", "instagram.com", "facebook.com", "linkedin.com", "youtube.com",
        "x.com", "tiktok.com", "pinterest.com",
    ];

    /// <summary>
    /// Only absolute http or https addresses in single or double quotes are captured; Singleline
    /// lets the link text span lines, the lazy text group stops at the first closing tag, and
    /// IgnoreCase accepts "HREF" or "HTTPS".
    /// </summary>
    private static readonly Regex AnkerMuster = new(
        @"<a\b[^>]*href=[""'](?<url>https?://[^""']+)[""'][^>]*>(?<text>.*?)</a>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private static readonly Regex TagMuster = new(@"<[^>]+>", RegexOptions.Compiled);

    private static readonly Regex LeerraumMuster = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Findet die Kandidaten in der Reihenfolge, in der sie im Quelltext stehen; doppelte Adressen zählen einmal.
    /// </summary>
    public static IReadOnlyList<RechnungsLink> Finde(string? html)
    {
        // Null, empty or whitespace input returns an empty list without running the pattern.
        if (string.IsNullOrWhiteSpace(html))
        {
            return [];
        }
        var treffer = new List<RechnungsLink>();
        // Addresses are compared case-insensitively after trimming. Because IstBrauchbar is tested
        // before the set is updated, an unusable occurrence does not block a later usable one with
        // the same address.
        var schon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in AnkerMuster.Matches(html))
        {
            var url = m.Groups["url"].Value.Trim();
            // The cleaned text is used both for the usefulness check and as the stored Linktext.
            var text = Saeubere(m.Groups["text"].Value);
            if (!IstBrauchbar(url, text) || !schon.Add(url))
            {
                continue;
            }
            treffer.Add(new RechnungsLink(url, text));
        }
        return treffer;
    }

    /// <summary>
    /// Checks in order: scheme, social-network host, veto words, hint words; each earlier check can
    /// reject regardless of later ones.
    /// </summary>
    public static bool IstBrauchbar(string url, string linktext)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        // Both address and text are lowercased so the lowercase word lists match any casing.
        var adresse = url.ToLowerInvariant();
        var text = (linktext ?? string.Empty).ToLowerInvariant();
        if (!adresse.StartsWith("http://", StringComparison.Ordinal)
            && !adresse.StartsWith("https://", StringComparison.Ordinal))
        {
            return false;
        }
        // Any host ending in one of the listed names is rejected, e.g. "mail.facebook.com" as well
        // as "facebook.com".
        if (SozialeNetze.Any(n => Host(adresse).EndsWith(n, StringComparison.Ordinal)))
        {
            return false;
        }
        if (Verboten.Any(v => adresse.Contains(v, StringComparison.Ordinal) || text.Contains(v, StringComparison.Ordinal)))
        {
            return false;
        }
        // At least one hint word must appear in the address or the text; otherwise the link is not
        // a candidate.
        return Hinweise.Any(h => adresse.Contains(h, StringComparison.Ordinal) || text.Contains(h, StringComparison.Ordinal));
    }

    private static string Host(string adresse)
    {
        var teile = adresse.Split('/');
        return teile.Length > 2 ? teile[2] : string.Empty;
    }

    /// <summary>Linktext aus HTML: Tags raus, Leerraum eng.</summary>
    private static string Saeubere(string roh)
    {
        // Tags are replaced by a space rather than removed, so
        // "<span>Ihre</span><span>Rechnung</span>" becomes "Ihre Rechnung" after whitespace is
        // collapsed and trimmed.
        var ohneTags = TagMuster.Replace(roh, " ");
        return LeerraumMuster.Replace(ohneTags, " ").Trim();
    }
}

/// <summary>Merkmale eines Dokuments, nach denen die Radar-Erkennung sucht.</summary>
public sealed class RechnungsMerkmale
{
    /// <summary>Dateiname des Anhangs, z.B. „Rechnung_2026-08.pdf".</summary>
    public required string Dateiname { get; init; }

    /// <summary>MIME-Typ des Anhangs, z.B. „application/pdf".</summary>
    public required string ContentType { get; init; }

    /// <summary>
    /// Im Dokument gelesener Text oder XML-Inhalt. Leer, wenn das Lesen nichts ergeben hat.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>Betreff der Mail.</summary>
    public required string MailBetreff { get; init; }

    /// <summary>E-Mail-Adresse des Absenders.</summary>
    public required string MailAbsender { get; init; }

    /// <summary>Anzeigename des Absenders.</summary>
    public required string MailAbsenderName { get; init; }

    /// <summary>True, wenn die Mail vom Mail-Klassifikator als Rechnung eingestuft wurde.</summary>
    public bool MailAlsRechnungEingestuft { get; init; }
}

/// <summary>Die Stufe, mit der ein Dokument beurteilt wird — zugleich die Ampel des Radars.</summary>
public enum RechnungsStufe
{
    /// <summary>Grün: als Rechnung nachgewiesen.</summary>
    SicherRechnung,

    /// <summary>Gelb: muss angesehen werden.</summary>
    Unsicher,

    /// <summary>Keine Rechnung.</summary>
    KeineRechnung,
}

/// <summary>
/// Ein Urteil mit Begründung und den Signalen, auf denen es beruht.
/// </summary>
public sealed class RechnungsUrteil
{
    public RechnungsUrteil(RechnungsStufe stufe, string begruendung, IReadOnlyList<string> signale)
    {
        this.Stufe = stufe;
        this.Begruendung = begruendung;
        this.Signale = signale;
    }

    public RechnungsStufe Stufe { get; }

    public string Begruendung { get; }

    /// <summary>Die Signale, die dieses Urteil tragen.</summary>
    public IReadOnlyList<string> Signale { get; }
}

/// <summary>Ergebnis des Lesens eines strukturierten E-Rechnungs-XML.</summary>
public sealed class XmlRechnungsErgebnis
{
    /// <summary>
    /// A default instance has both flags false, empty fields and texts and no hints; Lies returns
    /// it for anything that does not look like XML.
    /// </summary>
    public bool IstRechnung { get; init; }

    public bool IstGutschrift { get; init; }

    public RechnungsFelder Felder { get; init; } = new();

    public string EmpfaengerText { get; init; } = string.Empty;

    public string AusstellerText { get; init; } = string.Empty;

    /// <summary>
    /// Holds the reason when no complete invoice was read; Beurteile shows it for XML that failed.
    /// </summary>
    public string? Hinweis { get; init; }

    /// <summary>
    /// Set only when an accepted invoice type meets a process or document name of another type; the
    /// same text is then also placed in Hinweis.
    /// </summary>
    public string? DokumentartWiderspruch { get; init; }
}

/// <summary>Liest UBL- und CII-E-Rechnungen.</summary>
public static class XmlRechnungsLeser
{
    /// <summary>
    /// Cbc and Cac address UBL elements, Ram and Udt the CII parts; CII top-level elements use the
    /// root's own namespace instead.
    /// </summary>
    private static readonly System.Xml.Linq.XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly System.Xml.Linq.XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly System.Xml.Linq.XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly System.Xml.Linq.XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

    /// <summary>
    /// Only text whose first non-whitespace character after a byte order mark is "&lt;" is parsed.
    /// DTDs are prohibited, no resolver is set, and input is capped at 25 × 1024 × 1024 =
    /// 26,214,400 characters; exceeding the cap ends in the XmlException handler.
    /// </summary>
    public static XmlRechnungsErgebnis Lies(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<'))
        {
            return new();
        }
        try
        {
            using var leser = new StringReader(text.TrimStart('\uFEFF'));
            var einstellungen = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 25L * 1024 * 1024,
            };
            using var xml = System.Xml.XmlReader.Create(leser, einstellungen);
            var wurzel = System.Xml.Linq.XDocument.Load(xml).Root;
            if (wurzel is null)
            {
                return new() { Hinweis = "XML enthaelt kein Dokument." };
            }
            // UBL Invoice and CreditNote roots go to LiesUbl, a CII root to LiesCii; any other
            // root returns only a hint with both flags false.
            if (wurzel.Name == System.Xml.Linq.XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")
                || wurzel.Name == System.Xml.Linq.XName.Get("CreditNote", "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"))
            {
                return LiesUbl(wurzel);
            }
            if (wurzel.Name == System.Xml.Linq.XName.Get(
                "CrossIndustryInvoice",
                "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"))
            {
                return LiesCii(wurzel);
            }
            return new() { Hinweis = "XML ist keine unterstuetzte UBL- oder CII-E-Rechnung." };
        }
        catch (System.Xml.XmlException)
        {
            // Malformed XML or a prohibited DTD yields a hint instead of an exception; exception
            // types other than XmlException are not caught here.
            return new() { Hinweis = "E-Rechnungs-XML ist beschaedigt oder enthaelt gesperrte DTD/Entitaeten." };
        }
    }

    private static XmlRechnungsErgebnis LiesUbl(System.Xml.Linq.XElement wurzel)
    {
        // The supplier name prefers the legal registration name and falls back to the party name;
        // the amount is TaxInclusiveAmount, and the currency falls back to the amount's currencyID
        // attribute.
        var aussteller = wurzel.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party");
        var empfaenger = wurzel.Element(Cac + "AccountingCustomerParty")?.Element(Cac + "Party");
        var summe = wurzel.Element(Cac + "LegalMonetaryTotal")?.Element(Cbc + "TaxInclusiveAmount");
        var felder = new RechnungsFelder
        {
            Lieferant = Wert(aussteller?.Element(Cac + "PartyLegalEntity")?.Element(Cbc + "RegistrationName"))
                ?? Wert(aussteller?.Element(Cac + "PartyName")?.Element(Cbc + "Name")),
            RechnungsNr = Wert(wurzel.Element(Cbc + "ID")),
            RechnungsDatum = Datum(Wert(wurzel.Element(Cbc + "IssueDate"))),
            Betrag = Zahl(Wert(summe)),
            Waehrung = Wert(wurzel.Element(Cbc + "DocumentCurrencyCode"))
                ?? summe?.Attribute("currencyID")?.Value,
        };
        // A missing type code stays null, which Ergebnis accepts; a CreditNote root marks a credit
        // note whatever its type code says.
        var typ = Wert(wurzel.Element(Cbc + "InvoiceTypeCode"))
            ?? Wert(wurzel.Element(Cbc + "CreditNoteTypeCode"));
        return Ergebnis(felder, aussteller, empfaenger, typ, wurzel.Name.LocalName == "CreditNote");
    }

    private static XmlRechnungsErgebnis LiesCii(System.Xml.Linq.XElement wurzel)
    {
        // Top-level CII children use the root namespace, while the nested business elements use
        // the ram namespace.
        var n = wurzel.Name.Namespace;
        var dokument = wurzel.Element(n + "ExchangedDocument");
        var transaktion = wurzel.Element(n + "SupplyChainTradeTransaction");
        var abkommen = transaktion?.Element(Ram + "ApplicableHeaderTradeAgreement");
        var abrechnung = transaktion?.Element(Ram + "ApplicableHeaderTradeSettlement");
        var aussteller = abkommen?.Element(Ram + "SellerTradeParty");
        var empfaenger = abkommen?.Element(Ram + "BuyerTradeParty");
        var datumsText = dokument?.Element(Ram + "IssueDateTime")?.Element(Udt + "DateTimeString");
        var felder = new RechnungsFelder
        {
            Lieferant = Wert(aussteller?.Element(Ram + "Name")),
            RechnungsNr = Wert(dokument?.Element(Ram + "ID")),
            RechnungsDatum = Datum(Wert(datumsText)),
            Betrag = Zahl(Wert(abrechnung?.Element(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation")?.Element(Ram + "GrandTotalAmount"))),
            Waehrung = Wert(abrechnung?.Element(Ram + "InvoiceCurrencyCode")),
        };
        // Process ID and document name are tested as whole trimmed values, ignoring case, and the
        // first match wins; "Lieferschein" matches, "Rechnung zum Lieferschein" does not because
        // of the anchors.
        var prozess = Wert(wurzel.Element(n + "ExchangedDocumentContext")?.Element(Ram + "BusinessProcessSpecifiedDocumentContextParameter")?.Element(Ram + "ID"));
        var dokumentName = Wert(dokument?.Element(Ram + "Name"));
        var andereDokumentart = new[] { prozess, dokumentName }.FirstOrDefault(v =>
            !string.IsNullOrWhiteSpace(v) && System.Text.RegularExpressions.Regex.IsMatch(v,
                @"^\s*(?:lieferschein|delivery[ _-]+note|packliste|packing[ _-]+list|angebot|quotation|auftragsbest[aä]tigung|order[ _-]+confirmation)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
        // CII passes false for the credit-note flag, so a CII credit note is recognised only
        // through type code 381 in Ergebnis.
        return Ergebnis(
            felder,
            aussteller,
            empfaenger,
            Wert(dokument?.Element(Ram + "TypeCode")),
            false,
            andereDokumentart);
    }

    private static XmlRechnungsErgebnis Ergebnis(
        RechnungsFelder felder,
        System.Xml.Linq.XElement? aussteller,
        System.Xml.Linq.XElement? empfaenger,
        string? typ,
        bool gutschrift,
        string? andereDokumentart = null)
    {
        // Type code 381 also marks a credit note. Any code outside the accepted set, e.g. "386",
        // makes IstRechnung false and yields the hint "XML-Dokumentart 386 muss geprueft werden."
        gutschrift |= typ == "381";
        var akzeptierterTyp = (typ is null or "380" or "384" or "389") || gutschrift;
        var istRechnung = akzeptierterTyp && !gutschrift;
        // Number, supplier, amount and currency are required; date and recipient are not.
        var vollstaendig = !string.IsNullOrWhiteSpace(felder.RechnungsNr)
            && !string.IsNullOrWhiteSpace(felder.Lieferant)
            && felder.Betrag is not null
            && !string.IsNullOrWhiteSpace(felder.Waehrung);
        // UBL never passes a differing document type, so only CII can produce a contradiction; a
        // null type is shown as "Invoice".
        var widerspruch = akzeptierterTyp && andereDokumentart is not null
            ? $"Widerspruch: XML-Rechnungstyp {typ ?? "Invoice"}, Prozess/Dokumentbezeichnung ist "
                + $"{andereDokumentart}. Bitte Dokumentart prüfen."
            : null;
        // Hinweis priority: contradiction, then unaccepted type, then incompleteness, else null; a
        // complete credit note has IstGutschrift true, IstRechnung false and no hint.
        return new()
        {
            IstRechnung = istRechnung && vollstaendig && widerspruch is null,
            IstGutschrift = gutschrift,
            Felder = felder,
            AusstellerText = ParteiText(aussteller),
            EmpfaengerText = ParteiText(empfaenger),
            DokumentartWiderspruch = widerspruch,
            Hinweis = widerspruch ?? (!akzeptierterTyp
                ? $"XML-Dokumentart {typ} muss geprueft werden."
                : !vollstaendig ? "E-Rechnungs-XML ist unvollstaendig: Nummer, Aussteller, Bruttobetrag oder Waehrung fehlt." : null),
        };
    }

    /// <summary>
    /// Collects the trimmed, non-empty text of every leaf element below the party, each distinct
    /// value once, joined by newlines; a missing party gives an empty string.
    /// </summary>
    private static string ParteiText(System.Xml.Linq.XElement? partei)
    {
        if (partei is null)
        {
            return string.Empty;
        }
        return string.Join("\n", partei.Descendants()
            .Where(e => !e.HasElements)
            .Select(e => e.Value.Trim())
            .Where(v => v.Length > 0)
            .Distinct());
    }

    /// <summary>
    /// A missing element or a blank value gives null, otherwise the trimmed text, so callers can
    /// chain fallbacks with ??.
    /// </summary>
    private static string? Wert(System.Xml.Linq.XElement? element)
        => string.IsNullOrWhiteSpace(element?.Value) ? null : element.Value.Trim();

    /// <summary>
    /// Invariant culture with only a decimal point and leading sign allowed: "-12.30" parses, while
    /// "1,234.50" or an exponent gives null.
    /// </summary>
    private static decimal? Zahl(string? wert)
        => decimal.TryParse(wert, System.Globalization.NumberStyles.AllowDecimalPoint
            | System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var zahl) ? zahl : null;

    /// <summary>
    /// Accepts exactly the two forms "yyyy-MM-dd" and "yyyyMMdd"; anything else, including null,
    /// gives null, and a parsed value has an unspecified Kind.
    /// </summary>
    private static DateTime? Datum(string? wert)
        => DateTime.TryParseExact(wert, ["yyyy-MM-dd", "yyyyMMdd"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var datum) ? datum : null;
}
