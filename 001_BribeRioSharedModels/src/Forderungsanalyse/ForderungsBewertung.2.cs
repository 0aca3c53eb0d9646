/*
 * Evaluates one receivables case against its data, notes and a cutoff date, and builds a result
 * with case group, source status, summed priority, sources, findings and next step. Bewerte first
 * builds the source list (Quellen). It then derives findings from classification reasons, the PDF
 * check, invoice mails and notes. From those findings it picks the group, and last it computes
 * priority parts, one of which depends on the group. Uebernimm is a separate later step that
 * writes such a result into a copy of the case and re-serialises its data. The helpers share no
 * static state; only the nested Quellen object carries source references from construction into
 * the findings step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>
/// Bewertung eines Forderungsfalls: Eingabe 1 Fall + Daten + Vermerke (+Betragsviertel) + Stichtag →
/// Ausgabe Bewertungsstand, Fallgruppe, Quellenstand, Gesamtpriorität, Prioritäts-Teile, Quellen,
/// Befunde, nächster Schritt, Datenlücke. Eine Richtung (bewerten → Befunde → Gruppe →
/// Prioritätsteile → Speichern).
/// </summary>
public static class ForderungsBewertung
{
    /// <summary>
    /// Classification reasons that Befunde turns into findings; a reason not listed here produces
    /// no finding in that loop.
    /// </summary>
    public static IReadOnlyList<string> KlaerenGruende { get; } = new[] {
        "abschlag_unbestimmt", "schluss_kopf", "teilzahlung", "korrektur_entwurf",
        "korrektur_ohne_buchung", "guthaben_kunde", "streit_hinweis", "kulanz_hinweis",
        "kunde_unbekannt", "ohne_zahlungsziel", "zahlstatus_widerspruch",
        "mahnhistorie_luecke", "mahnregister_unvollstaendig" };

    /// <summary>
    /// Exclusion reasons; Befunde turns them into findings only when the case is classified as not
    /// to be dunned and dispatch is unclear.
    /// </summary>
    public static IReadOnlyList<string> AusschlussGruende { get; } = new[] {
        "storniert", "entwurf", "bezahlt", "kulanz", "ausgeglichen" };

    /// <summary>
    /// Timing reasons; any of them in the classification sends a case that reaches that check in
    /// Fallgruppe to "abwarten".
    /// </summary>
    public static IReadOnlyList<string> ZeitGruende { get; } = new[] {
        "nicht_faellig", "frist_laeuft", "stufe_noch_nicht_faellig", "abstand_vorstufe" };

    /// <summary>
    /// Data-gap code that marks the preparation source as unavailable and not required, so that
    /// source cannot lower the source status.
    /// </summary>
    public const string LueckeVorbereitungNichtVerfuegbar = "vorbereitung_nicht_verfuegbar";
    public const string SchrittAuswerten = "auswerten";
    /// <summary>
    /// Names of the priority parts; Bewerte adds up their points into the total priority.
    /// </summary>
    public const string TeilUeberfaellig = "ueberfaellig";
    public const string TeilBetrag = "betrag";
    public const string TeilFrist = "frist";
    public const string TeilBearbeitung = "bearbeitung";

    /// <summary>
    /// Values compared with fall.Einteilung; "klaeren" also serves as a severity and as the next
    /// step for the group "klaerfall".
    /// </summary>
    private const string EinteilungMahnbar = "mahnbar";
    private const string EinteilungKlaeren = "klaeren";
    private const string EinteilungNichtMahnen = "nicht_mahnen";

    /// <summary>
    /// Reason codes compared with the classification reasons; several repeat entries of the public
    /// lists above, so both places have to change together.
    /// </summary>
    private const string GrundStorniert = "storniert";
    private const string GrundEntwurf = "entwurf";
    private const string GrundBezahlt = "bezahlt";
    private const string GrundKulanz = "kulanz";
    private const string GrundAusgeglichen = "ausgeglichen";
    private const string GrundMahnstoppKunde = "mahnstopp_kunde";
    private const string GrundMahnstoppRechnung = "mahnstopp_rechnung";
    private const string GrundTeilzahlung = "teilzahlung";
    private const string GrundKorrekturEntwurf = "korrektur_entwurf";
    private const string GrundKorrekturOhneBuchung = "korrektur_ohne_buchung";
    private const string GrundMahnhistorie = "mahnhistorie_luecke";
    private const string GrundMahnregisterUnvollstaendig = "mahnregister_unvollstaendig";
    private const string GrundAlleStufenVerschickt = "alle_stufen_verschickt";

    /// <summary>
    /// Mail hint codes that MailBefund raises to severity "blocker"; the comparison is ordinal, so
    /// the case must match exactly.
    /// </summary>
    private static readonly HashSet<string> Blockercodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "bestellnummer_fehlt", "leistungsnachweis_fehlt", "korrektur_erbeten",
        "reklamation", "ansprechpartner_falsch"
    };

    public static ForderungsBewertungsErgebnis Bewerte(ForderungsBewertungsEingabe e)
    {
        if (e == null) throw new ArgumentNullException(nameof(e));
        if (e.Fall == null) throw new ArgumentNullException("e.Fall");

        ForderungsFall fall = e.Fall;
        // Missing data becomes an empty object so later reads cannot hit null; its Einteilung is
        // then null, so the next check returns early.
        ForderungsFallDaten daten = e.Daten ?? new ForderungsFallDaten();

        // Excluded cases return before any data is read: no sources, no findings, priority 0.
        if (fall.Bearbeitungsstand == "ausgeschlossen")
        {
            return Ohne("ausgeschlossen", "ausgeschlossen", "keine");
        }
        ForderungsEinteilungsteil teil = daten.Einteilung;
        // Without a classification part nothing can be evaluated; a stored "fehler" state is kept,
        // any other state becomes "offen" with next step "auswerten".
        if (teil == null)
        {
            string stand = fall.Bearbeitungsstand == "fehler" ? "fehler" : "offen";
            return Ohne(stand, "offen", SchrittAuswerten);
        }

        // Notes are filtered and sorted once and reused by findings, group and priority, so all
        // three work on the same set in the same order.
        List<ForderungVermerk> relevante = Relevante(fall, e.Vermerke);
        Quellen quellen = new Quellen(fall, daten, teil);
        string quellenstand = Quellenstand(quellen.Liste);
        // Findings must exist before the group is chosen, because any finding with severity
        // klaeren or blocker makes the case a "klaerfall".
        IReadOnlyList<ForderungsBefund> befunde = Befunde(fall, daten, teil, quellen, relevante);
        string gruppe = Fallgruppe(fall, teil, befunde, relevante, e.Stichtag);

        // Priority needs the group because "versand_unklar" adds an extra part worth 3 points.
        IReadOnlyList<ForderungsPrioritaetsteil> prioritaetsteile =
            Prioritaet(fall, teil, relevante, gruppe, e.Stichtag, e.Betragsviertel);

        string bewertungsstand = gruppe == "klaerfall" || gruppe == "versand_unklar"
            ? "ungeklaert" : "ausgewertet";

        // The total priority is the plain sum of the part points, for example overdue stage 2 plus
        // the amount points plus 2 for a passed deadline. ForderungsKontrolle decides the data-gap
        // flag from the source status and the stored data gaps.
        return new ForderungsBewertungsErgebnis(
            bewertungsstand,
            gruppe,
            quellenstand,
            prioritaetsteile.Sum(t => t.Punkte),
            prioritaetsteile,
            quellen.Liste,
            befunde,
            NaechsterSchritt(gruppe),
            ForderungsKontrolle.IstDatenluecke(quellenstand, daten.Datenluecken));
    }

    /// <summary>
    /// Schreibt Bewertungslauf, Fallgruppe, Quellenstand, Priorität und Befunde in den Fall und seine
    /// Daten ein (Bewerten = vorbereiten). Bedienvermerke (Einteilung, Spalten) bleiben unangetastet.
    /// </summary>
    public static ForderungsFall Uebernimm(ForderungsFall fall, ForderungsFallDaten daten,
        ForderungsBewertungsErgebnis ergebnis)
    {
        if (fall == null) throw new ArgumentNullException("fall");
        if (ergebnis == null) throw new ArgumentNullException("ergebnis");
        // Works on a copy, so the caller's case object is left unchanged; the returned copy is the
        // one to persist.
        ForderungsFall ausgabe = fall.Kopie();
        ausgabe.Bearbeitungsstand = ergebnis.Bearbeitungsstand;
        ausgabe.Fallgruppe = ergebnis.Fallgruppe;
        ausgabe.Quellenstand = ergebnis.Quellenstand;
        ausgabe.Prioritaet = ergebnis.Prioritaet;
        // The record copy replaces only sources, findings, priority parts and next step; all other
        // stored fields, including the classification, are carried over unchanged.
        ForderungsFallDaten geschrieben = (daten ?? new ForderungsFallDaten()) with
        {
            Quellen = ergebnis.Quellen,
            Befunde = ergebnis.Befunde,
            PrioritaetTeile = ergebnis.PrioritaetTeile,
            NaechsterSchritt = ergebnis.NaechsterSchritt
        };
        // The data lives on the case as JSON text, so changes to ForderungsFallDaten reach the
        // case only through this serialisation.
        ausgabe.DatenJson = ForderungsJson.Schreibe(geschrieben);
        return ausgabe;
    }

    /// <summary>Nächster Schritt je Fallgruppe.</summary>
    public static string NaechsterSchritt(string fallgruppe)
    {
        // Unknown or null groups fall back to "auswerten"; "mahnstopp" and "ausgeschlossen" both
        // give "keine".
        switch (fallgruppe)
        {
            case "versand_unklar": return "versand_klaeren";
            case "mahnstopp": return "keine";
            case "klaerfall": return EinteilungKlaeren;
            case "zur_pruefung": return "pruefen";
            case "vorbereitbar": return "vorbereiten";
            case "abwarten": return "abwarten";
            case "alle_stufen": return "akte_pruefen";
            case "ausgeschlossen": return "keine";
            default: return SchrittAuswerten;
        }
    }

    private static ForderungsBewertungsErgebnis Ohne(string stand, string gruppe, string schritt)
    {
        // Result for a case that was not evaluated: source status "nicht_geprueft", priority 0,
        // empty lists, and no data gap flagged.
        return new ForderungsBewertungsErgebnis(
            stand, gruppe, "nicht_geprueft", 0,
            Array.Empty<ForderungsPrioritaetsteil>(), Array.Empty<ForderungsQuelle>(),
            Array.Empty<ForderungsBefund>(), schritt, false);
    }

    /// <summary>Für den Fall relevante Vermerke in stabiler Id-Reihenfolge.</summary>
    private static List<ForderungVermerk> Relevante(ForderungsFall fall, IReadOnlyList<ForderungVermerk> vermerke)
    {
        // Only proposed or confirmed notes count. A note with an invoice id counts only for that
        // invoice, even when its customer matches; only notes without an invoice id fall back to
        // the customer. Ordering by Id keeps the order of findings and the outcome of merging
        // duplicates reproducible.
        return (vermerke ?? Array.Empty<ForderungVermerk>())
            .Where(v => v != null && (v.Status == "vorschlag" || v.Status == "bestaetigt"))
            .Where(v => v.RechnungId != null
                ? v.RechnungId == fall.RechnungId
                : v.KundeId != null && v.KundeId == fall.KundeId)
            .OrderBy(v => v.Id)
            .ToList();
    }

    private static bool Offen(ForderungVermerk v, params string[] arten)
    {
        // "Offen" means proposed and not yet confirmed, with a type from the given list.
        return v.Status == "vorschlag" && arten.Contains(v.Art);
    }

    private static bool Bestaetigt(ForderungVermerk v, params string[] arten)
    {
        return v.Status == "bestaetigt" && arten.Contains(v.Art);
    }

    private static string Fallgruppe(ForderungsFall fall, ForderungsEinteilungsteil teil,
        IReadOnlyList<ForderungsBefund> befunde, IReadOnlyList<ForderungVermerk> vermerke, DateTime stichtag)
    {
        IReadOnlyList<string> gruende = teil.Gruende ?? Array.Empty<string>();
        string naechste = fall.NaechsteAktion;
        string vorbereitung = teil.Vorbereitung;

        // The checks run in strict precedence and the first match wins: dispatch unclear, dunning
        // stop, clarification, review, confirmed future promise, ready to prepare, timing, all
        // stages sent; anything left ends as "abwarten".
        if (VersandUnklar(fall, teil)) return "versand_unklar";

        bool mahnstoppBedingung = teil.MahnstoppKunde || teil.MahnstoppRechnung
            || vorbereitung == "mahnstopp" || vorbereitung == "mahnstopp_vermerk_offen"
            || gruende.Contains(GrundMahnstoppKunde) || gruende.Contains(GrundMahnstoppRechnung);
        if (mahnstoppBedingung) return "mahnstopp";

        // A proposed payment claim already forces clarification, while streit and blocker notes
        // count whether proposed or confirmed; any finding of severity klaeren or blocker counts
        // as well.
        bool klaerfall = fall.Einteilung == EinteilungKlaeren
            || befunde.Any(b => b.Schwere == EinteilungKlaeren || b.Schwere == "blocker")
            || vermerke.Any(v => Offen(v, "zahlungsbehauptung", "streit", "blocker"))
            || vermerke.Any(v => Bestaetigt(v, "streit", "blocker"));
        if (klaerfall) return "klaerfall";

        if (naechste == "pruefen" || naechste == "spaeter" || vorbereitung == "zur_pruefung"
            || vorbereitung == "spaeter") return "zur_pruefung";

        // Only a confirmed promise dated today or later means waiting; a promise already past is
        // instead scored as a passed deadline in Prioritaet.
        bool zeitlich = vermerke.Any(v => Bestaetigt(v, "zusage") && v.Datum != null
                                                                   && v.Datum.Value.Date >= stichtag.Date);
        if (zeitlich) return "abwarten";

        // Needs both the "mahnbar" classification and the next action "vorbereiten"; either one
        // alone falls through to the timing checks.
        if (fall.Einteilung == EinteilungMahnbar && naechste == "vorbereiten") return "vorbereitbar";

        if (naechste == "abwarten" || gruende.Any(g => ZeitGruende.Contains(g))) return "abwarten";

        if (naechste == "akte_pruefen" || gruende.Contains(GrundAlleStufenVerschickt)) return "alle_stufen";

        return "abwarten";
    }

    private static bool VersandUnklar(ForderungsFall fall, ForderungsEinteilungsteil teil)
    {
        return fall.NaechsteAktion == "versand_klaeren" || teil.Vorbereitung == "versand_unklar";
    }

    private static bool IstBelegmail(ForderungsMail m)
    {
        // A mail with no assignment counts as belonging to the invoice, and so does one assigned
        // "beleg" in any letter case.
        return string.IsNullOrWhiteSpace(m.Zuordnung)
            || string.Equals(m.Zuordnung, "beleg", StringComparison.OrdinalIgnoreCase);
    }

    private static string Quellenstand(IReadOnlyList<ForderungsQuelle> quellen)
    {
        // Only required sources count. Example: invoice and payments checked but register
        // "fehlgeschlagen" gives "teilweise"; all required sources checked gives "vollstaendig".
        // An empty required list would also give "vollstaendig", but Quellen always adds required
        // sources.
        List<ForderungsQuelle> erforderlich = quellen.Where(q => q.Erforderlich).ToList();
        int geprueft = erforderlich.Count(q => q.Status == "geprueft");
        if (geprueft == erforderlich.Count) return "vollstaendig";
        if (geprueft > 0) return "teilweise";
        return "nicht_geprueft";
    }

    // ---- Befunde: je Code belegt, Schwere je Spezialregel, Duplikate zusammengeführt ---

    private static IReadOnlyList<ForderungsBefund> Befunde(ForderungsFall fall, ForderungsFallDaten daten,
        ForderungsEinteilungsteil teil, Quellen quellen, IReadOnlyList<ForderungVermerk> vermerke)
    {
        List<ForderungsBefund> ausgabe = new List<ForderungsBefund>();
        // Reason findings take their severity from the case's own classification: klaeren when it
        // is classified for clarification, otherwise only hinweis.
        string schwereUeberschrieben = string.Equals(fall.Einteilung, EinteilungKlaeren, StringComparison.Ordinal)
            ? EinteilungKlaeren : "hinweis";

        // Gründe der Einteilung als belegte Befunde.
        foreach (string grund in (teil.Gruende ?? Array.Empty<string>())
            .Where(g => KlaerenGruende.Contains(g))
            .Distinct(StringComparer.Ordinal))
        {
            ForderungsQuelle q;
            // Each reason is pinned to the source that shows it: partial payment to payments,
            // corrections to the first correction document or to the invoice if there is none,
            // register gaps to the register, everything else to the invoice.
            switch (grund)
            {
                case GrundTeilzahlung:
                    q = quellen.Zahlungen;
                    break;
                case GrundKorrekturEntwurf:
                case GrundKorrekturOhneBuchung:
                    q = quellen.Korrekturen.FirstOrDefault() ?? quellen.Beleg;
                    break;
                case GrundMahnhistorie:
                case GrundMahnregisterUnvollstaendig:
                    q = quellen.Register;
                    break;
                default:
                    q = quellen.Beleg;
                    break;
            }
            ausgabe.Add(new ForderungsBefund { Code = grund, Schwere = schwereUeberschrieben, Quelle = q });
        }

        // Gründe für „nicht mahnen": nur wenn der Versand unklar ist, stehen sie auch als Befund.
        if (string.Equals(fall.Einteilung, EinteilungNichtMahnen, StringComparison.Ordinal)
            && VersandUnklar(fall, teil))
        {
            foreach (string g in (teil.Gruende ?? Array.Empty<string>())
                .Where(g => AusschlussGruende.Contains(g)).Distinct(StringComparer.Ordinal))
            {
                // Settlement-type reasons point to payments; cancellation and draft point to the
                // invoice.
                ForderungsQuelle q = (g == GrundBezahlt || g == GrundAusgeglichen || g == GrundKulanz)
                    ? quellen.Zahlungen : quellen.Beleg;
                ausgabe.Add(new ForderungsBefund { Code = g, Schwere = "hinweis", Quelle = q });
            }
        }

        // PDF: Befunde je Stand; abweichende Fassung = Klärfall-Befund.
        ForderungsBelegteil pdf = daten.Beleg;
        if (pdf != null)
        {
            // Only these three PDF states produce findings; any other state, including an empty
            // one, adds none.
            switch (pdf.Stand)
            {
                case "nicht_verfuegbar":
                    ausgabe.Add(new ForderungsBefund
                    {
                        Code = "pdf_fehlt", Schwere = "hinweis", Quelle = quellen.Pdf,
                        Werte = string.IsNullOrWhiteSpace(pdf.Grund) ? null : "grund=" + pdf.Grund.Trim()
                    });
                    break;
                case "fehlgeschlagen":
                    ausgabe.Add(new ForderungsBefund
                    {
                        Code = "pdf_unlesbar", Schwere = "hinweis", Quelle = quellen.Pdf,
                        Werte = string.IsNullOrWhiteSpace(pdf.Grund) ? null : "grund=" + pdf.Grund.Trim()
                    });
                    break;
                case "geprueft":
                    foreach (ForderungsBefund b in ForderungsPdfAbgleich.Vergleiche(
                        fall.RechnungNr, teil.Brutto, teil.Belegdatum, teil.ZahlungszielTage,
                        pdf.Felder, pdf.Seiten))
                    {
                        // Comparison findings keep their code and severity but are re-pointed to
                        // the PDF source, keeping only the page the comparison reported.
                        ausgabe.Add(b with { Quelle = quellen.Pdf with { Seite = b.Quelle?.Seite } });
                    }
                    if (pdf.Fassung == "weicht_ab")
                    {
                        ausgabe.Add(new ForderungsBefund
                        {
                            Code = "pdf_fassung_weicht_ab", Schwere = EinteilungKlaeren, Quelle = quellen.Pdf,
                            Werte = "fassung=" + pdf.Fassung
                        });
                    }
                    else if (pdf.Fassung == "ohne_pruefsumme" || pdf.Fassung == "ohne_versand")
                    {
                        ausgabe.Add(new ForderungsBefund
                        {
                            Code = "pdf_fassung_unbelegt", Schwere = "hinweis", Quelle = quellen.Pdf,
                            Werte = "fassung=" + pdf.Fassung
                        });
                    }
                    break;
            }
        }

        // Kommunikation: Hinweise aus Belegmails als Befunde, je Mail mit ihrer Quelle.
        ForderungsKommunikationsteil komm = daten.Kommunikation;
        if (komm != null && komm.Stand == "geprueft")
        {
            // Incoming and outgoing mails go through the same loop; the source kind is what tells
            // them apart.
            IEnumerable<Tuple<string, IReadOnlyList<ForderungsMail>>> mailGruppen = new[]
            {
                Tuple.Create("mail_eingang", komm.Eingang),
                Tuple.Create("mail_ausgang", komm.Ausgang)
            };
            foreach (Tuple<string, IReadOnlyList<ForderungsMail>> g in mailGruppen)
            {
                string art = g.Item1;
                IEnumerable<ForderungsMail> wahl = (g.Item2 ?? Array.Empty<ForderungsMail>())
                    .Where(m => m != null && IstBelegmail(m));
                foreach (ForderungsMail mail in wahl)
                {
                    // Looks up the source that Quellen created under the same key; every mail
                    // without an Id shares the empty-id key, so all of them map to the first such
                    // mail's source.
                    ForderungsQuelle q = quellen.Mails.GetValueOrDefault((art, mail.Id ?? ""));
                    // Blank and repeated hints within one mail are skipped; the same hint in
                    // different mails stays separate until Entdoppelt, which merges them only when
                    // the sources match.
                    foreach (string hin in (mail.Hinweise ?? Array.Empty<string>())
                        .Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.Ordinal))
                    {
                        ausgabe.Add(MailBefund(hin, mail, q, teil));
                    }
                }
            }
        }

        // Reine Bedienvermerke: Zahlungsbehauptung und bestätigte Blocker/Streit.
        foreach (ForderungVermerk v in vermerke)
        {
            ForderungsQuelle q = VermerkQuelle(v);
            string auszug = Kuerze(v.QuelleAuszug);
            // A payment-claim note becomes a finding whether proposed or confirmed, dated by the
            // note's date or, failing that, its source date.
            if (v.Art == "zahlungsbehauptung")
            {
                (string schwere, string werte) = Zahlungsbehauptung(teil, v.Datum ?? v.QuelleDatum);
                ausgabe.Add(new ForderungsBefund
                {
                    Code = "zahlungsbehauptung_ohne_eingang", Schwere = schwere, Werte = werte,
                    Quelle = q, Auszug = auszug
                });
            }
            else if (Bestaetigt(v, "streit", "blocker"))
            {
                // A confirmed blocker uses its subtype as code when given, so it can merge with a
                // mail finding of the same code and source.
                string code = v.Art == "blocker"
                    ? (string.IsNullOrWhiteSpace(v.Unterart) ? "blocker" : v.Unterart.Trim()) : "streit";
                ausgabe.Add(new ForderungsBefund { Code = code, Schwere = "blocker", Quelle = q, Auszug = auszug });
            }
        }

        return Entdoppelt(ausgabe);
    }

    /// <summary>Hinweise aus der Kommunikation als belegte Befunde.</summary>
    private static ForderungsBefund MailBefund(string code, ForderungsMail mail, ForderungsQuelle quelle,
        ForderungsEinteilungsteil teil)
    {
        string auszug = Kuerze(mail.Auszug);
        // Both spellings of the payment-claim hint become the same code, so they merge with
        // note-based claims on the same source.
        if (code == "zahlungsbehauptung" || code == "zahlungsbehauptung_ohne_eingang")
        {
            var (schwere, werte) = Zahlungsbehauptung(teil, mail.Datum);
            return new ForderungsBefund
            {
                Code = "zahlungsbehauptung_ohne_eingang", Schwere = schwere, Werte = werte,
                Quelle = quelle, Auszug = auszug
            };
        }
        // The named date of a mentioned promise is recorded as a value only; this finding stays a
        // hint and never forces clarification.
        if (code == "zahlungszusage_erwaehnt")
        {
            return new ForderungsBefund
            {
                Code = code, Schwere = "hinweis", Quelle = quelle, Auszug = auszug,
                Werte = mail.GenanntesDatum != null ? "datum=" + Tag(mail.GenanntesDatum.Value) : null
            };
        }
        // Any other hint becomes a blocker if listed in Blockercodes, otherwise a hint.
        return new ForderungsBefund
        {
            Code = code,
            Schwere = Blockercodes.Contains(code) ? "blocker" : "hinweis",
            Quelle = quelle, Auszug = auszug
        };
    }

    /// <summary>
    /// Behauptungsregel: letzte Zahlung älter als das Ereignis (oder fehlt eine der Angaben) → klaeren,
    /// sonst hinweis.
    /// </summary>
    private static (string, string) Zahlungsbehauptung(ForderungsEinteilungsteil teil, DateTime? seit)
    {
        DateTime? letzte = teil.LetzteZahlung;
        string teile = "letzte_zahlung=" + (letzte != null ? Tag(letzte.Value) : "keine")
            + (seit != null ? ";seit=" + Tag(seit.Value) : "");
        // Example: last payment on the 5th and claim on the 10th gives klaeren with
        // "letzte_zahlung=…;seit=…"; a payment on or after the claim day gives hinweis. A missing
        // date on either side also gives klaeren.
        bool aelter = letzte == null || seit == null || letzte.Value.Date < seit.Value.Date;
        return (aelter ? EinteilungKlaeren : "hinweis", teile);
    }

    private static ForderungsQuelle VermerkQuelle(ForderungVermerk v)
    {
        // Note sources are marked checked and not required; they never enter Quellen.Liste, so
        // they do not affect the source status.
        return new ForderungsQuelle
        {
            Art = string.IsNullOrWhiteSpace(v.QuelleArt) ? "manuell" : v.QuelleArt.Trim(),
            Id = string.IsNullOrWhiteSpace(v.QuelleId) ? null : v.QuelleId.Trim(),
            Datum = v.QuelleDatum, Seite = v.QuelleSeite, Bezeichnung = "Vermerk",
            Status = "geprueft", Erforderlich = false
        };
    }

    private static List<ForderungsBefund> Entdoppelt(List<ForderungsBefund> befunde)
    {
        List<ForderungsBefund> ausgabe = new List<ForderungsBefund>();
        Dictionary<(string, string, string), int> andock = new Dictionary<(string, string, string), int>();
        foreach (ForderungsBefund b in befunde)
        {
            (string, string, string) schluessel = (b.Code, b.Quelle?.Art ?? "", b.Quelle?.Id ?? "");
            if (andock.TryGetValue(schluessel, out int ind))
            {
                if (Rang(b.Schwere) > Rang(ausgabe[ind].Schwere)) ausgabe[ind] = b;
                continue;
            }
            andock[schluessel] = ausgabe.Count;
            ausgabe.Add(b);
        }
        return ausgabe;
    }

    private static int Rang(string schwere)
    {
        // Unknown severities, including hinweis and null, rank lowest.
        switch (schwere)
        {
            case "blocker": return 3;
            case EinteilungKlaeren: return 2;
            default: return 1;
        }
    }

    private static string Kuerze(string auszug)
    {
        if (string.IsNullOrWhiteSpace(auszug)) return null;
        string t = auszug.Trim();
        // Longer than 200 characters keeps the first 199 plus an ellipsis, 200 in total; exactly
        // 200 stays unchanged.
        return t.Length > 200 ? t.Substring(0, 199) + "…" : t;
    }

    // ---- Priorität ---------------------------------

    private static IReadOnlyList<ForderungsPrioritaetsteil> Prioritaet(ForderungsFall fall,
        ForderungsEinteilungsteil teil, IReadOnlyList<ForderungVermerk> vermerke, string gruppe,
        DateTime stichtag, IReadOnlyList<decimal> betragsviertel)
    {
        List<ForderungsPrioritaetsteil> ausgabe = new List<ForderungsPrioritaetsteil>();

        // Stored overdue days take precedence; otherwise the days from due date to cutoff are
        // counted, both cut to the day, or 0 if there is no due date. Example: 45 days gives stage
        // 2, 91 gives 4, and a case not yet due gives 0 with its shown value clamped at 0.
        int tage = fall.TageUeberfaellig ?? (fall.Faellig != null
            ? (int)(stichtag.Date - fall.Faellig.Value.Date).TotalDays : 0);
        int stufe = tage <= 0 ? 0 : tage <= 30 ? 1 : tage <= 60 ? 2 : tage <= 90 ? 3 : 4;
        ausgabe.Add(new ForderungsPrioritaetsteil(TeilUeberfaellig, stufe, Zahl(Math.Max(0, tage))));

        // A missing open amount counts as 0; its points come from placing it against the amount
        // quartiles, and it is shown with two decimals in invariant culture.
        decimal restbetrag = fall.Offen ?? 0m;
        ausgabe.Add(new ForderungsPrioritaetsteil(TeilBetrag,
            ForderungsBetragsviertel.Punkte(restbetrag, betragsviertel),
            restbetrag.ToString("0.00", CultureInfo.InvariantCulture)));

        List<string> fristteile = new List<string>();
        // A running deadline counts only once its day lies before the cutoff day.
        if (teil.LaufendeFrist != null && teil.LaufendeFrist.Value.Date < stichtag.Date)
            fristteile.Add("frist=" + Tag(teil.LaufendeFrist.Value));
        // Takes the latest confirmed promise already in the past; default(DateTime) means none was
        // found.
        DateTime zusage = vermerke.Where(v => Bestaetigt(v, "zusage") && v.Datum != null
                                                                      && v.Datum.Value.Date < stichtag.Date)
            .Select(v => v.Datum.Value.Date).OrderByDescending(d => d).FirstOrDefault();
        if (zusage != default) fristteile.Add("zusage=" + Tag(zusage));
        // A passed deadline and a broken promise together still make a single part worth 2, with
        // both shown, e.g. "frist=…;zusage=…".
        if (fristteile.Count > 0)
            ausgabe.Add(new ForderungsPrioritaetsteil(TeilFrist, 2, string.Join(";", fristteile)));

        if (gruppe == "versand_unklar")
            ausgabe.Add(new ForderungsPrioritaetsteil(TeilBearbeitung, 3, "versand_unklar"));

        return ausgabe;
    }

    /// <summary>
    /// Invariant culture keeps stored values independent of the server locale; Anzeige gives the
    /// day-first form used only in labels.
    /// </summary>
    private static string Zahl(int wert) { return wert.ToString(CultureInfo.InvariantCulture); }
    private static string Tag(DateTime wert) { return wert.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    private static string Anzeige(DateTime wert) { return wert.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Collects all sources in Liste in the fixed order of construction and keeps direct references
    /// to those the findings point to.
    /// </summary>
    private sealed class Quellen
    {
        public List<ForderungsQuelle> Liste { get; }
        public ForderungsQuelle Beleg { get; }
        public ForderungsQuelle Zahlungen { get; }
        public ForderungsQuelle Register { get; }
        public ForderungsQuelle Pdf { get; }
        public List<ForderungsQuelle> Korrekturen { get; }
        /// <summary>
        /// Mail sources keyed by kind and mail id, with the empty string standing for mails without
        /// an id.
        /// </summary>
        public Dictionary<(string, string), ForderungsQuelle> Mails { get; }

        public Quellen(ForderungsFall fall, ForderungsFallDaten daten, ForderungsEinteilungsteil teil)
        {
            Liste = new List<ForderungsQuelle>();
            Korrekturen = new List<ForderungsQuelle>();
            Mails = new Dictionary<(string, string), ForderungsQuelle>();

            // The invoice number falls back to the numeric invoice id when blank; the PDF label
            // uses it too.
            string nr = string.IsNullOrWhiteSpace(fall.RechnungNr) ? Zahl(fall.RechnungId) : fall.RechnungNr.Trim();
            Beleg = Neu(new ForderungsQuelle
            {
                Art = "beleg", Id = Zahl(fall.RechnungId), Datum = teil.Belegdatum,
                Bezeichnung = "Rechnung " + nr, Status = "geprueft", Erforderlich = true
            });

            int zahlungen = teil.Zahlungen;
            // Example labels: 0 gives "keine Zahlung", 1 gives "1 Zahlung", 3 gives "3 Zahlungen".
            Zahlungen = Neu(new ForderungsQuelle
            {
                Art = "zahlungen", Datum = teil.LetzteZahlung,
                Bezeichnung = zahlungen == 0 ? "keine Zahlung" : zahlungen == 1 ? "1 Zahlung" : Zahl(zahlungen) + " Zahlungen",
                Status = "geprueft", Erforderlich = true
            });

            foreach (ForderungsBelegverweis k in teil.Korrekturbelege ?? Array.Empty<ForderungsBelegverweis>())
            {
                if (k != null) Korrekturen.Add(Neu(Verweis("korrektur", k)));
            }

            var teilLuecken = teil.Gruende ?? Array.Empty<string>();
            // A register-gap reason marks the required register source as failed, which keeps the
            // source status below "vollstaendig".
            bool registerLuecke = teilLuecken.Contains(GrundMahnregisterUnvollstaendig);
            Register = Neu(new ForderungsQuelle
            {
                Art = "register", Datum = teil.LetzteMahnung, Bezeichnung = "Mahnregister",
                Status = registerLuecke ? "fehlgeschlagen" : "geprueft",
                Hinweis = registerLuecke ? GrundMahnregisterUnvollstaendig : null, Erforderlich = true
            });

            // The preparation source is listed but has no property of its own; when marked missing
            // it is not required, so it cannot lower the status.
            bool vorbereitungFehlt = (daten.Datenluecken ?? Array.Empty<string>())
                .Contains(LueckeVorbereitungNichtVerfuegbar);
            Neu(new ForderungsQuelle
            {
                Art = "vorbereitung",
                Bezeichnung = teil.Vorbereitung != null && teil.VorbereitungStufe != null
                    ? "Vorbereitung Stufe " + Zahl(teil.VorbereitungStufe.Value)
                    : "keine Vorbereitung",
                Status = vorbereitungFehlt ? "nicht_verfuegbar" : "geprueft",
                Hinweis = vorbereitungFehlt ? LueckeVorbereitungNichtVerfuegbar : null,
                Erforderlich = !vorbereitungFehlt
            });

            // Dunning and predecessor documents are listed only as non-required sources and kept
            // in no named property.
            foreach (ForderungsBelegverweis m in teil.Mahnbelege ?? Array.Empty<ForderungsBelegverweis>())
            {
                if (m != null) Neu(Verweis("mahnbeleg", m));
            }

            Pdf = Neu(PdfQuelle(nr, daten.Beleg));

            MailQuellen(daten.Kommunikation, "mail_eingang", k => k.Eingang, "E-Mail");
            MailQuellen(daten.Kommunikation, "mail_ausgang", k => k.Ausgang, "Versand");

            foreach (ForderungsBelegverweis v in teil.Vorgaenger ?? Array.Empty<ForderungsBelegverweis>())
            {
                if (v == null) continue;
                // A predecessor whose type contains "liefer" in any letter case becomes a delivery
                // note; all others count as orders.
                string art = (v.Typ ?? "").Contains("liefer", StringComparison.OrdinalIgnoreCase)
                    ? "lieferschein" : "auftrag";
                Neu(Verweis(art, v));
            }
        }

        private ForderungsQuelle Neu(ForderungsQuelle q)
        {
            Liste.Add(q);
            return q;
        }

        private static ForderungsQuelle Verweis(string art, ForderungsBelegverweis b)
        {
            return new ForderungsQuelle
            {
                Art = art, Id = Zahl(b.Id), Datum = b.Datum,
                Bezeichnung = (b.Typ + " " + b.Nr).Trim(), Status = "geprueft", Erforderlich = false
            };
        }

        private static ForderungsQuelle PdfQuelle(string nr, ForderungsBelegteil beleg)
        {
            string bezeichnung = "PDF der Rechnung " + nr;
            // Without PDF data the required source stays "nicht_geprueft", which keeps the source
            // status below "vollstaendig".
            if (beleg == null)
            {
                return new ForderungsQuelle
                {
                    Art = "pdf", Bezeichnung = bezeichnung, Status = "nicht_geprueft", Erforderlich = true
                };
            }
            List<string> teile = new List<string>();
            if (beleg.Stand != "geprueft" && !string.IsNullOrWhiteSpace(beleg.Grund))
                teile.Add(beleg.Grund.Trim());
            // Unread pages appear as a range: 10 pages with 6 read gives
            // "seiten_nicht_gelesen:7-10"; a negative read count is treated as 0.
            if (beleg.Seiten > 0 && beleg.GeleseneSeiten < beleg.Seiten)
                teile.Add("seiten_nicht_gelesen:" + Zahl(Math.Max(0, beleg.GeleseneSeiten) + 1) + "-" + Zahl(beleg.Seiten));
            // The file hash becomes the source id, so PDF findings merge only when they refer to
            // the same hash.
            return new ForderungsQuelle
            {
                Art = "pdf", Id = string.IsNullOrWhiteSpace(beleg.Sha256) ? null : beleg.Sha256,
                Datum = beleg.GeprueftAm, Bezeichnung = bezeichnung,
                Status = string.IsNullOrWhiteSpace(beleg.Stand) ? "nicht_geprueft" : beleg.Stand,
                Hinweis = teile.Count > 0 ? string.Join(";", teile) : null, Erforderlich = true
            };
        }

        private void MailQuellen(ForderungsKommunikationsteil k, string art,
            Func<ForderungsKommunikationsteil, IReadOnlyList<ForderungsMail>> mails, string wort)
        {
            // If communication was not checked, one required placeholder per kind carries that
            // state, also repeated as hint unless the state is "nicht_geprueft".
            if (k == null || k.Stand != "geprueft")
            {
                string stand = k == null || string.IsNullOrWhiteSpace(k.Stand) ? "nicht_geprueft" : k.Stand;
                Neu(new ForderungsQuelle
                {
                    Art = art,
                    Bezeichnung = art == "mail_eingang" ? "E-Mails zur Rechnung" : "Versand der Rechnung",
                    Status = stand,
                    Hinweis = stand == "nicht_geprueft" ? null : stand,
                    Erforderlich = true
                });
                return;
            }
            var beleg = (mails(k) ?? Array.Empty<ForderungsMail>()).Where(m => m != null && IstBelegmail(m)).ToList();
            // Checked communication with no invoice mails still counts as a checked required
            // source, with hint "keine".
            if (beleg.Count == 0)
            {
                Neu(new ForderungsQuelle
                {
                    Art = art,
                    Bezeichnung = art == "mail_eingang" ? "keine E-Mail zur Rechnung" : "kein Versand protokolliert",
                    Status = "geprueft", Hinweis = "keine", Erforderlich = true
                });
                return;
            }
            foreach (var mail in beleg)
            {
                var q = Neu(new ForderungsQuelle
                {
                    Art = art,
                    Id = string.IsNullOrWhiteSpace(mail.Id) ? null : mail.Id,
                    Datum = mail.Datum,
                    Bezeichnung = wort + (mail.Datum != null ? " vom " + Anzeige(mail.Datum.Value) : ""),
                    Status = "geprueft",
                    Erforderlich = true
                });
                // TryAdd keeps the first source for a repeated key, while every mail still gets
                // its own entry in Liste.
                Mails.TryAdd((art, mail.Id ?? ""), q);
            }
        }
    }
}
