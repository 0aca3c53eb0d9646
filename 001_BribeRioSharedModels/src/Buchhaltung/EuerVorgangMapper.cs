using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;
using BribeRio.SharedModels.SteuerErklaerungDaten;
using BribeRio.SharedModels.Tax;

namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>
/// Macht aus unseren bestehenden Tabellen die neutralen
/// <see cref="EuerVorgang"/>-Zeilen. Keine Oberfläche, keine Datenbankabfrage:
/// was nicht sicher einzuordnen ist, wird nicht geraten.
/// </summary>
public static class EuerVorgangMapper
{
    // Die zulässigen Belegtypen in der Schreibweise aus der Anzeige.
    public const string TypRechnung = "Rechnung";
    public const string TypGutschrift = "Gutschrift";
    public const string TypRechnungskorrektur = "Rechnungskorrektur";
    public const string TypAbschlagsrechnung = "Abschlagsrechnung";
    public const string TypSchlussrechnung = "Schlussrechnung";

    /// <summary>
    /// Ob der Beleg noch ein Entwurf ist. Ein Entwurf zählt für die EÜR nicht.
    /// </summary>
    public static bool IstEntwurf(Dokument d)
        => string.Equals(d?.DokumentStatus?.Trim(), "Entwurf", StringComparison.OrdinalIgnoreCase);

    /// <summary>In welchen Topf ein Beleg gehört – derselben Regel folgend wie
    /// <see cref="OrdneBelegEin"/>.</summary>
    public static EuerVorgangArt BestimmeArt(BelegModel? b)
        => b == null ? EuerVorgangArt.Neutral : OrdneBelegEin(b).Art;

    /// <summary>Ob dieser Beleg keiner Art zugeordnet werden konnte.</summary>
    public static bool EinordnungIstUnbekannt(BelegModel? b)
    {
        // A null receipt is not reported as unknown, although BestimmeArt gives it Neutral.
        if (b == null) return false;
        EuerHinweisGrund? h = OrdneBelegEin(b).Hinweis;
        return h == EuerHinweisGrund.KeinBelegtyp || h == EuerHinweisGrund.BelegtypNichtEingeordnet;
    }

    /// <summary>
    /// Die bezahlten, weder stornierten noch archivierten Belege als Vorgänge. Auf Wunsch werden
    /// Belege übersprungen, die ein Dokument spiegeln.
    /// </summary>
    public static List<EuerVorgang> AusBelegen(IEnumerable<BelegModel> belege,
        bool spiegelbelegeUeberspringen, Func<BelegModel, string>? textWahl = null)
    {
        var liste = new List<EuerVorgang>();
        if (belege == null) return liste;

        foreach (BelegModel b in belege)
        {
            // Only paid receipts that are neither cancelled nor archived become rows.
            if (b == null || b.IstStorniert || b.Archiviert || !b.Bezahlt) continue;
            // Ein Beleg mit Dokument-ID spiegelt ein Dokument.
            if (spiegelbelegeUeberspringen && (b.DokumentId ?? 0) > 0) continue;

            (EuerVorgangArt art, EuerHinweisGrund? hinweis) = OrdneBelegEin(b);
            liste.Add(new EuerVorgang
            {
                Quelle = EuerVorgangQuelle.Beleg,
                QuelleId = b.Id,
                Nummer = b.BelegNr,
                Text = textWahl != null ? textWahl(b) : BelegText(b),
                Art = art,
                Netto = b.Netto,
                Ust = b.Ust,
                Brutto = b.Brutto,
                // Ein unbrauchbares Zahlungsdatum gilt als „ohne“.
                Zahlungsdatum = BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(b.Zahlungsdatum) ? b.Zahlungsdatum : null,
                Hinweis = hinweis
            });
        }
        return liste;
    }

    /// <summary>
    /// Die Einnahmen aus bezahlten, finalisierten und nicht stornierten Rechnungen, Gutschriften,
    /// Rechnungskorrekturen und abschlagsartigen Dokumenten. Das Zahlungsdatum kommt bevorzugt aus
    /// dem Ledger, sonst aus dem Zahlungseingang des Dokuments.
    /// </summary>
    public static List<EuerVorgang> AusDokumenten(IEnumerable<Dokument> dokumente,
        IReadOnlyDictionary<int, DateTime>? zahlungsdatumAusLedger = null)
    {
        var liste = new List<EuerVorgang>();
        if (dokumente == null) return liste;

        foreach (Dokument d in dokumente)
        {
            if (d == null) continue;
            string? typ = d.DokumentTyp?.Trim();
            // Rechnungen, Gutschriften/Rechnungskorrekturen und abschlagsartige Dokumente.
            bool rechnung = string.Equals(typ, TypRechnung, StringComparison.OrdinalIgnoreCase);
            bool gutschrift = string.Equals(typ, TypGutschrift, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(typ, TypRechnungskorrektur, StringComparison.OrdinalIgnoreCase);
            bool abschlag = AnzahlungsBetragRegel.IstAbschlagsartig(typ);
            // The type filter runs first. Drafts, cancelled documents and unpaid documents are
            // dropped only after it.
            if (!rechnung && !gutschrift && !abschlag) continue;
            if (IstEntwurf(d)) continue;        // Regel 3: Entwürfe sind keine Buchungen
            if (d.Storniert) continue;
            // Regel 2: in der EÜR nur bezahlte Dokumente.
            if (!d.Bezahlt) continue;

            AnzahlungsBetrag betrag = AnzahlungsBetragRegel.Bestimme(d);
            EuerHinweisGrund? hinweis = betrag.Hinweis;
            // The "not determinable" hint is added only when the amount came from the installment
            // and no other hint is already set.
            if (abschlag && betrag.AusDemAbschlag)
                hinweis ??= EuerHinweisGrund.AnzahlungsZuflussNichtBestimmbar;

            // Minderung forces the amounts negative and Erhoehung forces them positive.
            // KeineKorrektur and WieGespeichert keep the stored sign. Example: a credit note
            // stored as +119 with no known direction becomes -119.
            KorrekturWirkung wirkung = gutschrift ? KorrekturWirkungAus(d) : KorrekturWirkung.KeineKorrektur;
            // A neutral correction produces no row at all, not a row of zeros.
            if (wirkung == KorrekturWirkung.BuchtNichts) continue;
            decimal netto = Mit(wirkung, betrag.Netto);
            decimal ust = Mit(wirkung, betrag.Ust);
            decimal brutto = Mit(wirkung, betrag.Brutto);

            // Zahlungsdatum bevorzugt aus dem Ledger, sonst aus dem Zahlungseingang.
            DateTime? zahlungsDatum = null;
            // A ledger entry whose date is unusable falls back to the document's payment receipt
            // date. If neither date is usable, the row has no payment date.
            if (zahlungsdatumAusLedger != null
                && zahlungsdatumAusLedger.TryGetValue(d.ID, out DateTime ledgerDatum)
                && BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(ledgerDatum))
            {
                zahlungsDatum = ledgerDatum;
            }
            else if (BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(d.ZahlungseingangDatum))
            {
                zahlungsDatum = d.ZahlungseingangDatum;
            }

            liste.Add(new EuerVorgang
            {
                Quelle = EuerVorgangQuelle.Dokument,
                QuelleId = d.ID,
                Nummer = d.Nr,
                Text = DokumentText(d, typ),
                Art = EuerVorgangArt.Einnahme,
                Netto = netto,
                Ust = ust,
                Brutto = brutto,
                Zahlungsdatum = zahlungsDatum,
                Hinweis = hinweis
            });
        }
        return liste;
    }

    /// <summary>Was eine Gutschrift buchmäßig tut – nach der Korrekturrichtung des Dokuments.</summary>
    private static KorrekturWirkung KorrekturWirkungAus(Dokument d)
    {
        KorrekturRichtung? richtung = BelegForderungsRegel.Richtung(d);
        // A credit note without a known direction is treated as reducing.
        if (richtung == null) return KorrekturWirkung.Minderung;
        return richtung switch
        {
            KorrekturRichtung.Erhoehend      => KorrekturWirkung.Erhoehung,
            KorrekturRichtung.SteuerNeutral  => KorrekturWirkung.WieGespeichert,
            KorrekturRichtung.Neutral        => KorrekturWirkung.BuchtNichts,
            _                                => KorrekturWirkung.Minderung
        };
    }

    private static decimal Mit(KorrekturWirkung wirkung, decimal betrag) => wirkung switch
    {
        KorrekturWirkung.Minderung => -Math.Abs(betrag),
        KorrekturWirkung.Erhoehung => Math.Abs(betrag),
        _                          => betrag
    };

    /// <summary>
    /// KeineKorrektur marks rows that are not credit notes, and their stored sign is kept.
    /// </summary>
    private enum KorrekturWirkung { KeineKorrektur, Minderung, Erhoehung, WieGespeichert, BuchtNichts }

    /// <summary>
    /// Die Forderungen aus Dokumenten und Belegen. Ein Einnahmebeleg, der ein Dokument über dessen
    /// ID spiegelt, ergänzt die Steuerangaben der Forderung dieses Dokuments. Ein Beleg, der nur in
    /// Nummer und Betrag mit einer Forderung übereinstimmt, wird nicht neu aufgenommen, sondern
    /// markiert die Forderung als möglichen Doppelbeleg.
    /// </summary>
    public static List<Forderung> ForderungenAus(IEnumerable<Dokument> dokumente,
        IEnumerable<BelegModel> belege, IReadOnlySet<int>? belegeMitAnlagegutImRegister = null,
        BelegKontierungen? kontierungen = null, Tax.Euer.AfaRegelwerk? afaRegelwerk = null)
    {
        var liste = new List<Forderung>();
        // Forderung samt Vergleichs-Brutto für die Schlüsselwahl.
        var forderungenMitSchluessel = new List<(Forderung Forderung, decimal VergleichsBrutto)>();

        // Null receipts are removed once here, so later lambdas need no null checks.
        var belegListe = belege?.Where(b => b != null).ToList() ?? new List<BelegModel>();

        // Einnahmebelege, die ein Dokument spiegeln, je (Firma, Dokument).
        var spiegelbelegeBySchluessel = belegListe.Where(b =>
            !b.IstStorniert && !b.Archiviert &&
            b.Belegtyp == BribeRio.SharedModels.Enums.Belegtyp.Einnahme && (b.DokumentId ?? 0) > 0)
            .GroupBy(b => (b.FirmaId, b.DokumentId!.Value))
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (Dokument d in dokumente ?? Enumerable.Empty<Dokument>())
        {
            if (d == null) continue;
            string? typ = d.DokumentTyp?.Trim();
            if (!string.Equals(typ, TypRechnung, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(typ, TypGutschrift, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(typ, TypRechnungskorrektur, StringComparison.OrdinalIgnoreCase)
                && !AnzahlungsBetragRegel.IstAbschlagsartig(typ)) continue;
            if (IstEntwurf(d)) continue;        // Regel 3: Entwürfe sind keine Forderungen
            if (d.Storniert) continue;

            AnzahlungsBetrag betrag = AnzahlungsBetragRegel.Bestimme(d);
            var f = new Forderung
            {
                Quelle = EuerVorgangQuelle.Dokument,
                QuelleId = d.ID,
                Nummer = d.Nr,
                Text = DokumentText(d, typ),
                Art = EuerVorgangArt.Einnahme,
                Netto = Math.Abs(betrag.Netto),
                Ust = Math.Abs(betrag.Ust),
                Brutto = Math.Abs(betrag.Brutto),
                Hinweis = betrag.Hinweis,
                FaelligAm = TaxDatum.AusZahlungsziel(d.Datum, d.ZahlungszielInTagen)
            };
            // Genau ein Spiegelbeleg: seine steuerlichen Angaben gehen an die Forderung.
            // Mehrere, von denen einer Angaben trägt: nichts raten, die Forderung wird als
            // mehrdeutig markiert.
            if (spiegelbelegeBySchluessel.TryGetValue((d.FirmaID, d.ID), out List<BelegModel>? gespiegelte))
            {
                // Exactly one mirror receipt hands its tax data to the Forderung. With several and
                // none carrying tax data, nothing is copied or flagged. The double-receipt hint is
                // set only if no other hint is present.
                if (gespiegelte.Count == 1)
                {
                    BelegModel b = gespiegelte[0];
                    f.RegelmaessigWiederkehrend = b.RegelmaessigWiederkehrend;
                    f.EuerWirtschaftlichesJahr = b.EuerWirtschaftlichesJahr;
                    f.EuerGesetzlicheFaelligkeit = b.EuerGesetzlicheFaelligkeit;
                    f.BetrieblicherAnteilProzent = b.BetrieblicherAnteilProzent;
                    f.VorsteuerAbzugBetrieblichProzent = b.VorsteuerAbzugBetrieblichProzent;
                    f.SteuerlicheAngabenNachweis = b.SteuerlicheAngabenNachweis;
                    f.AnlageSteuerdatenJson = b.AnlageSteuerdatenJson;
                    f.VorsteuerIstSonstigeLeistung = b.VorsteuerIstSonstigeLeistung;
                    // A receipt without a positive ID is not recorded as the source of the tax
                    // data.
                    f.SteuerangabenBelegId = b.Id > 0 ? b.Id : null;
                }
                else if (gespiegelte.Any(HatSteuerlicheAngaben))
                {
                    f.SteuerangabenMehrdeutig = true;
                    if (f.Hinweis == null) f.Hinweis = EuerHinweisGrund.MoeglicherDoppelbeleg;
                }
            }
            liste.Add(f);

            // The comparison amount comes from the document's stored Brutto, not from the computed
            // amount, so it can differ for installment-type documents. Rounding to cents makes
            // 1000.004 and 1000.00 the same key.
            var vergleichsBrutto = Math.Round(Math.Abs(d.Brutto), 2);
            forderungenMitSchluessel.Add((f, vergleichsBrutto));
        }

        // Each Forderung is keyed twice: under its own absolute Brutto and under the document's
        // stored gross. A receipt then matches either the amount computed by AnzahlungsBetragRegel
        // or the full document amount. Example: an installment Forderung of 500 on a document of
        // 2000 answers to both 500 and 2000.
        var forderungenBySchluessel = new Dictionary<(int Nummer, decimal Brutto), Forderung>();
        foreach (var (forderung, brutto) in forderungenMitSchluessel)
        {
            Merke(forderungenBySchluessel, forderung, forderung.Brutto);
            Merke(forderungenBySchluessel, forderung, brutto);
        }

        // Receipts are not filtered by Bezahlt here, unlike in AusBelegen. A receipt found as
        // UeberDieDokumentId goes into neither branch, so it is never listed on its own, even if
        // no Forderung exists for its document.
        foreach (BelegModel b in belegListe)
        {
            if (b == null || b.IstStorniert || b.Archiviert) continue;
            SpiegelBefund befund = SpiegelBefundZu(b, forderungenBySchluessel, out Forderung? gespiegelte);
            if (befund == SpiegelBefund.Nein)
            {
                // Only receipts with a positive ID can be found in the register.
                bool imRegister = b.Id > 0 && belegeMitAnlagegutImRegister != null
                                  && belegeMitAnlagegutImRegister.Contains(b.Id);
                (EuerVorgangArt art, EuerHinweisGrund? hinweis) = OrdneBelegEin(b, imRegister);
                bool istAusgabe = art == EuerVorgangArt.Ausgabe;
                // Kontierung, Abzugsart and the register flag apply to expenses only.
                BelegKontierung? kontierung = istAusgabe ? kontierungen?.Fuer(b.Id) : null;
                EuerHinweisGrund? kontierungsHinweis = KontierungsBefund(b, istAusgabe, imRegister,
                    kontierungen, kontierung, afaRegelwerk);
                liste.Add(new Forderung
                {
                    Quelle = EuerVorgangQuelle.Beleg,
                    QuelleId = b.Id,
                    Nummer = b.BelegNr,
                    Text = BelegText(b),
                    Art = art,
                    Netto = b.Netto,
                    Ust = b.Ust,
                    Brutto = b.Brutto,
                    Hinweis = hinweis,
                    Kontierung = kontierung,
                    Abzugsart = istAusgabe ? b.Abzugsart : default,
                    KontierungsHinweis = kontierungsHinweis,
                    AnlagegutImRegister = imRegister && istAusgabe,
                    FaelligAm = b.FaelligkeitAusRechnungsdatum ? null : TaxDatum.OderNull(b.FaelligAm),
                    RegelmaessigWiederkehrend = b.RegelmaessigWiederkehrend,
                    EuerWirtschaftlichesJahr = b.EuerWirtschaftlichesJahr,
                    EuerGesetzlicheFaelligkeit = b.EuerGesetzlicheFaelligkeit,
                    BetrieblicherAnteilProzent = b.BetrieblicherAnteilProzent,
                    VorsteuerAbzugBetrieblichProzent = b.VorsteuerAbzugBetrieblichProzent,
                    SteuerlicheAngabenNachweis = b.SteuerlicheAngabenNachweis,
                    AnlageSteuerdatenJson = b.AnlageSteuerdatenJson,
                    // Nur bei einer Ausgabe gibt es einen Erwerbsstichtag.
                    AnlageErwerbsdatum = art == EuerVorgangArt.Ausgabe
                        ? Tax.Euer.AnlageSteuerdatenRegeln.Erwerbsstichtag(b) : null,
                    VorsteuerIstSonstigeLeistung = b.VorsteuerIstSonstigeLeistung,
                    SteuerangabenBelegId = b.Id > 0 ? b.Id : null
                });
            }
            // Ein Beleg, der nur in Nummer und Betrag übereinstimmt, markiert die Forderung.
            else if (befund == SpiegelBefund.NurNummerUndBetrag)
            {
                // The matched receipt is not added. The existing hint on the Forderung is kept,
                // and it is flagged as ambiguous only if the receipt itself carries tax data.
                MarkiereMoeglichenDoppelbeleg(gespiegelte);
                if (gespiegelte != null && HatSteuerlicheAngaben(b))
                    gespiegelte.SteuerangabenMehrdeutig = true;
            }
        }
        return liste;
    }


    /// <summary>
    /// Die Zahlungen, die an ihren Forderungen hängen, neutral ausgedrückt. Eine Zahlung ohne
    /// passende Forderung bleibt sichtbar und bekommt einen Hinweis.
    /// </summary>
    public static List<EuerVorgang> AusZahlungen(IEnumerable<ZahlungsZuordnung> zuordnungen,
        IEnumerable<Forderung> forderungen, EuerZuordnungsUmfeld? umfeld = null)
    {
        var liste = new List<EuerVorgang>();
        if (zuordnungen == null) return liste;

        EuerZuordnungsUmfeld umfeldOhne = umfeld ?? EuerZuordnungsUmfeld.Ohne;

        // Forderungen with the same source and ID collapse to the first one. Document and receipt
        // sources stay apart even when their IDs are equal.
        var nachQuelle = (forderungen ?? Enumerable.Empty<Forderung>())
            .Where(f => f != null)
            .GroupBy(f => (f.Quelle, f.QuelleId))
            .ToDictionary(g => g.Key, g => g.First());

        foreach (ZahlungsZuordnung z in zuordnungen)
        {
            if (z?.Zuordnung == null || z.Transaktion == null) continue;
            decimal betrag = z.Zuordnung.Betrag;
            DateTime? wirksamkeitsdatum = z.Wirksamkeitsdatum;
            string verwendung = z.Transaktion.Verwendungszweck ?? string.Empty;

            // Ob eine Zuordnung ein EÜR-Ereignis ist, entscheidet die Zuordnungs-Regel.
            ZuordnungsBefund befund = EuerZuordnungsRegel.Beurteile(z, umfeldOhne);
            // Payments the rule does not treat as an EÜR event produce no row.
            if (befund.Wirkung == ZuordnungsWirkung.KeinEreignis) continue;

            // Ohne Bezug wird die Zahlung neutral zu ihrem Wirksamkeitsdatum ausgewiesen.
            if (befund.Wirkung == ZuordnungsWirkung.OhneBezug)
            {
                // QuelleId carries the bank transaction's ID here, not a document ID.
                liste.Add(new EuerVorgang
                {
                    Quelle = EuerVorgangQuelle.Dokument,
                    QuelleId = z.Transaktion.Id,
                    Text = verwendung,
                    Art = EuerVorgangArt.Neutral,
                    Brutto = betrag,
                    Zahlungsdatum = wirksamkeitsdatum,
                    Hinweis = befund.Grund
                });
                continue;
            }

            (EuerVorgangQuelle quelle, int quelleId) = z.Zuordnung.DokumentId.HasValue
                ? (EuerVorgangQuelle.Dokument, z.Zuordnung.DokumentId.Value)
                : z.Zuordnung.BelegId.HasValue
                    ? (EuerVorgangQuelle.Beleg, z.Zuordnung.BelegId.Value)
                    : (EuerVorgangQuelle.Dokument, 0);

            if (!nachQuelle.TryGetValue((quelle, quelleId), out Forderung? forderung))
            {
                // Keine Forderung zur Zuordnung: neutral mit Hinweis ausweisen.
                liste.Add(new EuerVorgang
                {
                    Quelle = quelle,
                    QuelleId = quelleId,
                    Text = verwendung,
                    Art = EuerVorgangArt.Neutral,
                    Brutto = betrag,
                    Zahlungsdatum = wirksamkeitsdatum,
                    Hinweis = EuerHinweisGrund.ZahlungOhneForderung
                });
                continue;
            }

            // Der Zahlbetrag wird im Verhältnis der Forderung in Netto und USt geteilt.
            var (anteilNetto, anteilUst) = ZahlungsLedger.TeileBetrag(betrag, forderung.Netto, forderung.Brutto);

            liste.Add(new EuerVorgang
            {
                Quelle = forderung.Quelle,
                QuelleId = forderung.QuelleId,
                Nummer = forderung.Nummer,
                Text = forderung.Text,
                Art = forderung.Art,
                Netto = anteilNetto,
                Ust = anteilUst,
                Brutto = betrag,
                Zahlungsdatum = wirksamkeitsdatum,
                Hinweis = forderung.Hinweis
            });
        }
        return liste;
    }

    private static EuerHinweisGrund? KontierungsBefund(BelegModel b, bool istAusgabe, bool imRegister,
        BelegKontierungen? kontierungen, BelegKontierung? kontierung,
        Tax.Euer.AfaRegelwerk? afaRegelwerk)
    {
        if (!istAusgabe || kontierungen == null) return null;
        // The unresolvable check runs before the Wirtschaftsgut and register early return, so such
        // receipts still get a hint. The asset variant applies only without a Wirtschaftsgut and
        // outside the register.
        if (kontierungen.IstNichtAufloesbar(b.Id))
            return kontierungen.HatAnlageverdacht(b.Id) && !b.Wirtschaftsgut && !imRegister
                ? EuerHinweisGrund.UnvollstaendigeAnlageKontierungGeloest
                : EuerHinweisGrund.KontierungUnvollstaendigGeloest;

        // Mit Wirtschaftsgut oder Anlagegut im Register gibt es hier keinen Hinweis.
        if (b.Wirtschaftsgut || imRegister) return null;

        // Asset accounts are checked before GWG accounts, so an account that is both gets the
        // asset hint.
        if (Tax.Euer.EuerKontenGliederung.IstAnlagekonto(kontierung))
        {
            // Gutschrift auf einem Anlagekonto.
            if (b.Netto < 0m) return EuerHinweisGrund.AnlagekontoGutschriftOhneWirtschaftsgut;
            decimal? gwgGrenze = afaRegelwerk?.WertZumStichtag(
                "AFA-GWG-GRENZE", Tax.Euer.AnlageSteuerdatenRegeln.Erwerbsstichtag(b));
            // Ohne bekannte Grenze oder darüber: Verdacht.
            return gwgGrenze.HasValue && b.Netto <= gwgGrenze.Value
                ? EuerHinweisGrund.AnlagekontoOhneWirtschaftsgutBuchungspflichtig
                : EuerHinweisGrund.AnlagekontoOhneWirtschaftsgutVerdacht;
        }
        if (Tax.Euer.EuerKontenGliederung.IstGwgKonto(kontierung))
            return EuerHinweisGrund.GwgKontoOhneWirtschaftsgut;

        return null;
    }

    /// <summary>Hat der Beleg steuerliche Angaben, die eine Forderung übernehmen würde?</summary>
    private static bool HatSteuerlicheAngaben(BelegModel b)
        => b.RegelmaessigWiederkehrend || b.EuerWirtschaftlichesJahr.HasValue
           || b.EuerGesetzlicheFaelligkeit.HasValue || b.BetrieblicherAnteilProzent.HasValue
           || b.VorsteuerAbzugBetrieblichProzent.HasValue || b.SteuerlicheAngabenNachweis != null
           || b.VorsteuerIstSonstigeLeistung.HasValue || b.AnlageSteuerdatenJson != null;

    /// <summary>Wie ein Beleg einer Rechnung entgegentritt, die die Liste ohnehin führt:
    /// <see cref="Nein"/> — selbständig auszuweisen; <see cref="UeberDieDokumentId"/> — der Beleg
    /// spiegelt die Rechnung, deren ID er trägt; <see cref="NurNummerUndBetrag"/> — Nummer und Betrag
    /// stimmen überein, eine Dokument-ID steht aber nicht im Beleg.</summary>
    private enum SpiegelBefund { Nein, UeberDieDokumentId, NurNummerUndBetrag }

    /// <summary>Ermittelt, ob ein Einnahmebeleg eine Forderung aus einem Dokument spiegelt – über
    /// die Dokument-ID oder ersatzweise über gleiche Nummer und gleichen Betrag.</summary>
    private static SpiegelBefund SpiegelBefundZu(BelegModel b,
        Dictionary<(int Nummer, decimal Brutto), Forderung> dokumentSchluessel,
        out Forderung? gespiegelte)
    {
        gespiegelte = null;
        // Nur eine Einnahme kann einen Dokumentbeleg spiegeln.
        if (b.Belegtyp != BribeRio.SharedModels.Enums.Belegtyp.Einnahme) return SpiegelBefund.Nein;
        // The document-ID check comes before the number lookup, so a receipt that carries a
        // document ID is never matched by number and amount.
        if ((b.DokumentId ?? 0) > 0) return SpiegelBefund.UeberDieDokumentId;
        // An empty key table can match nothing.
        if (dokumentSchluessel.Count == 0) return SpiegelBefund.Nein;
        // Betrag auf Cent gerundet vergleichen.
        if (!dokumentSchluessel.TryGetValue((b.BelegNr, Math.Round(Math.Abs(b.Brutto), 2)),
            out Forderung? f))
            return SpiegelBefund.Nein;
        gespiegelte = f;
        return SpiegelBefund.NurNummerUndBetrag;
    }

    /// <summary>Merkt sich eine Forderung unter ihrer Nummer und diesem Betrag – bei gleichem
    /// Schlüssel gewinnt die zuerst gemerkte.</summary>
    private static void Merke(Dictionary<(int Nummer, decimal Brutto), Forderung> schluessel,
        Forderung f, decimal brutto)
    {
        // Sign and sub-cent digits are dropped before keying, so -119.004 and 119.00 share a key.
        // On a collision the Forderung registered first, that is the earlier document, keeps the
        // key.
        var k = (f.Nummer, Math.Round(Math.Abs(brutto), 2));
        if (!schluessel.ContainsKey(k)) schluessel[k] = f;
    }

    /// <summary>Markiert eine Forderung als möglichen Doppelbeleg, sofern sie noch keinen
    /// Hinweis trägt.</summary>
    private static void MarkiereMoeglichenDoppelbeleg(Forderung? gespiegelte)
    {
        if (gespiegelte == null) return;

        if (gespiegelte.Hinweis == null)
            gespiegelte.Hinweis = EuerHinweisGrund.MoeglicherDoppelbeleg;
    }

    /// <summary>
    /// Sortiert einen Beleg in einen Topf. Alles, was nicht eindeutig ist, fällt ins Neutrale.
    /// </summary>
    private static (EuerVorgangArt Art, EuerHinweisGrund? Hinweis) OrdneBelegEin(BelegModel b, bool anlagegutImRegister = false)
    {
        // A missing type and an unknown type both count as "unknown" in EinordnungIstUnbekannt.
        if (b.Belegtyp == null)
            return (EuerVorgangArt.Neutral, EuerHinweisGrund.KeinBelegtyp);

        switch (b.Belegtyp.Value)
        {
            case BribeRio.SharedModels.Enums.Belegtyp.Einnahme:
                return (EuerVorgangArt.Einnahme, null);
            case BribeRio.SharedModels.Enums.Belegtyp.Steuer:
                return (EuerVorgangArt.Steuer, null);
            case BribeRio.SharedModels.Enums.Belegtyp.Ausgabe:
                return (EuerVorgangArt.Ausgabe, AusgabenHinweis(b, anlagegutImRegister));
            case BribeRio.SharedModels.Enums.Belegtyp.Umbuchung:
            case BribeRio.SharedModels.Enums.Belegtyp.Privatentnahme:
            case BribeRio.SharedModels.Enums.Belegtyp.Privateinlage:
                return (EuerVorgangArt.Neutral, null);
            case BribeRio.SharedModels.Enums.Belegtyp.Abschreibung:
                // Darf nicht als Abzug landen.
                return (EuerVorgangArt.Neutral, EuerHinweisGrund.AbschreibungNichtGerechnet);
            default:
                return (EuerVorgangArt.Neutral, EuerHinweisGrund.BelegtypNichtEingeordnet);
        }
    }

    private static EuerHinweisGrund? AusgabenHinweis(BelegModel b, bool anlagegutImRegister)
    {
        // Ist das Gut bereits im Anlageverzeichnis erfasst, fehlt keine AfA-Rechnung.
        if (b.Wirtschaftsgut && !anlagegutImRegister)
            return EuerHinweisGrund.AnlagegutOhneAfaRechnung;
        if (SiehtNachFinanzamtAus(b))
            return EuerHinweisGrund.MoeglicheSteuerzahlungNichtGekennzeichnet;
        return null;
    }

    /// <summary>Zahlungen ans Finanzamt – Bescheide, Vorauszahlungen – tragen keinen Steuersatz und
    /// sind netto nichts.</summary>
    private static bool SiehtNachFinanzamtAus(BelegModel b)
    {
        // Only a row with zero net, zero tax and a non-zero gross can qualify. Null fields turn
        // into empty text, and the keywords match anywhere as substrings.
        if (b.Netto != 0 || b.Ust != 0 || b.Brutto == 0) return false;
        string m = $"{b.Kategorie} {b.ExterneRechnungsNr} {b.ZahlungsempfaengerName}".ToLowerInvariant();
        return m.Contains("finanzamt") || m.Contains("umsatzsteuer") || m.Contains("voranmeldung");
    }

    /// <summary>
    /// The first non-blank of external number, payee and category is used. Otherwise the type name
    /// is used, or empty text when there is no type.
    /// </summary>
    private static string BelegText(BelegModel b)
        => !string.IsNullOrWhiteSpace(b.ExterneRechnungsNr) ? b.ExterneRechnungsNr!
           : !string.IsNullOrWhiteSpace(b.ZahlungsempfaengerName) ? b.ZahlungsempfaengerName!
           : !string.IsNullOrWhiteSpace(b.Kategorie) ? b.Kategorie!
           : b.Belegtyp?.ToString() ?? string.Empty;

    private static string DokumentText(Dokument d, string? typ)
    {
        string kunde = (d.KundeVorname + " " + d.KundeNachname).Trim();
        if (string.IsNullOrWhiteSpace(kunde)) kunde = d.Liefername?.Trim() ?? string.Empty;
        // Without a customer or delivery name the text is the type alone, or empty text when the
        // type is null.
        return !string.IsNullOrWhiteSpace(kunde) ? typ + " · " + kunde : typ ?? string.Empty;
    }
}
