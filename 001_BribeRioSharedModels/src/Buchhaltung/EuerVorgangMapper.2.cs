/*
 * Turns BelegModel vouchers, Dokument records and payment allocations into EuerVorgang entries and
 * Forderung claims. AusBelegen and AusDokumenten build entries only from paid records that are not
 * cancelled. ForderungenAus builds claims, unpaid ones included, from documents first and then
 * from vouchers. A voucher that mirrors a document, either through DokumentId or through the same
 * number and rounded gross, is not listed twice. AusZahlungen then turns each allocated payment
 * into an entry by looking up the claim it points to. OrdneBelegEin is the shared mapping from
 * Belegtyp to entry kind and hint, and BestimmeArt and EinordnungIstUnbekannt expose it.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung;

public static class EuerVorgangMapper
{
    public const string TypRechnung = "Rechnung";
    public const string TypGutschrift = "Gutschrift";
    public const string TypRechnungskorrektur = "Rechnungskorrektur";
    public const string TypAbschlagsrechnung = "Abschlagsrechnung";
    public const string TypSchlussrechnung = "Schlussrechnung";

    /// <summary>
    /// A null document or null status gives false; the status is trimmed and compared
    /// case-insensitively, so " entwurf " counts as a draft.
    /// </summary>
    public static bool IstEntwurf(Dokument? d) =>
        string.Equals(d?.DokumentStatus?.Trim(), "Entwurf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses OrdneBelegEin without register knowledge, so an expense marked as Wirtschaftsgut is
    /// still classed as Ausgabe.
    /// </summary>
    public static EuerVorgangArt BestimmeArt(BelegModel? b) =>
        b == null ? EuerVorgangArt.Neutral : OrdneBelegEin(b).art;

    /// <summary>
    /// True only when the voucher has no Belegtyp or has one that the switch in OrdneBelegEin does
    /// not list; a null voucher gives false.
    /// </summary>
    public static bool EinordnungIstUnbekannt(BelegModel? b) =>
        b != null && OrdneBelegEin(b).befund is
            EuerHinweisGrund.KeinBelegtyp or EuerHinweisGrund.BelegtypNichtEingeordnet;

    /// <summary>
    /// Makes one entry per paid, active voucher, with the hint from OrdneBelegEin; textWahl, when
    /// given, replaces BelegText. A null sequence gives an empty list.
    /// </summary>
    public static List<EuerVorgang> AusBelegen(
        IEnumerable<BelegModel> belege,
        bool spiegelbelegeUeberspringen,
        Func<BelegModel, string>? textWahl = null)
    {
        var vorgaenge = new List<EuerVorgang>();
        if (belege == null) return vorgaenge;

        foreach (var b in belege)
        {
            if (b == null || b.IstStorniert || b.Archiviert || !b.Bezahlt) continue;
            // A positive DokumentId marks the voucher as the mirror of a document, the same test
            // SpiegelBefundZu uses. A null or zero id counts as unlinked.
            if (spiegelbelegeUeberspringen && (b.DokumentId ?? 0) > 0) continue;

            var (art, befund) = OrdneBelegEin(b);

            // Amounts are copied unchanged. The payment date is kept only if
            // BelegOffenePostenRechner accepts it as usable; otherwise the entry has none.
            vorgaenge.Add(new EuerVorgang
            {
                Quelle = EuerVorgangQuelle.Beleg,
                QuelleId = b.Id,
                Nummer = b.BelegNr,
                Text = textWahl != null ? textWahl(b) : BelegText(b),
                Art = art,
                Netto = b.Netto,
                Ust = b.Ust,
                Brutto = b.Brutto,
                Zahlungsdatum = BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(b.Zahlungsdatum)
                    ? b.Zahlungsdatum
                    : null,
                Hinweis = befund
            });
        }

        return vorgaenge;
    }

    public static List<EuerVorgang> AusDokumenten(
        IEnumerable<Dokument> dokumente,
        IReadOnlyDictionary<int, DateTime>? zahlungsdatumAusLedger = null)
    {
        var vorgaenge = new List<EuerVorgang>();
        if (dokumente == null) return vorgaenge;

        foreach (var d in dokumente)
        {
            if (d == null) continue;
            var typ = d.DokumentTyp?.Trim();
            var istRechnung   = string.Equals(typ, TypRechnung, StringComparison.OrdinalIgnoreCase);
            var istGutschrift = string.Equals(typ, TypGutschrift, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(typ, TypRechnungskorrektur, StringComparison.OrdinalIgnoreCase);
            var istAbschlagsartig = AnzahlungsBetragRegel.IstAbschlagsartig(typ);

            // Only invoices, credit notes, corrections and deposit-type documents pass; any other
            // type, a null type included, is skipped.
            if (!istRechnung && !istGutschrift && !istAbschlagsartig) continue;
            // Drafts, cancelled documents and unpaid documents give no entry.
            if (IstEntwurf(d) || d.Storniert || !d.Bezahlt) continue;

            var zahlbetrag = AnzahlungsBetragRegel.Bestimme(d);
            EuerHinweisGrund? hinweis = zahlbetrag.Hinweis;

            // Only a missing hint is filled here, so a hint already returned by Bestimme is kept.
            if (istAbschlagsartig && zahlbetrag.AusDemAbschlag)
                hinweis ??= EuerHinweisGrund.AnzahlungsZuflussNichtBestimmbar;

            // Negating the absolute value makes credit notes negative however they are stored:
            // both 50 and -50 become -50. Invoices keep the sign that Bestimme returned.
            var netto  = istGutschrift ? -Math.Abs(zahlbetrag.Netto) : zahlbetrag.Netto;
            var ust    = istGutschrift ? -Math.Abs(zahlbetrag.Ust)   : zahlbetrag.Ust;
            var brutto = istGutschrift ? -Math.Abs(zahlbetrag.Brutto) : zahlbetrag.Brutto;

            // The order is: a usable date from the ledger map keyed by document ID, then a usable
            // ZahlungseingangDatum, then none.
            DateTime? zahlungsdatum = null;
            if (zahlungsdatumAusLedger != null
                && zahlungsdatumAusLedger.TryGetValue(d.ID, out var aus)
                && BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(aus))
            {
                zahlungsdatum = aus;
            }
            else if (BelegOffenePostenRechner.IstBrauchbaresZahlungsdatum(d.ZahlungseingangDatum))
            {
                zahlungsdatum = d.ZahlungseingangDatum;
            }

            vorgaenge.Add(new EuerVorgang
            {
                Quelle = EuerVorgangQuelle.Dokument,
                QuelleId = d.ID,
                Nummer = d.Nr,
                Text = DokumentText(d, typ),
                Art = EuerVorgangArt.Einnahme,
                Netto = netto,
                Ust = ust,
                Brutto = brutto,
                Zahlungsdatum = zahlungsdatum,
                Hinweis = hinweis
            });
        }

        return vorgaenge;
    }

    /// <summary>
    /// Document claims are built first because the voucher pass looks them up by number and gross.
    /// Payment status is ignored here for both documents and vouchers; only drafts, cancelled
    /// records and archived vouchers are left out.
    /// </summary>
    public static List<Forderung> ForderungenAus(
        IEnumerable<Dokument> dokumente,
        IEnumerable<BelegModel> belege,
        IReadOnlySet<int>? belegeMitAnlagegutImRegister = null,
        BelegKontierungen? kontierungen = null)
    {
        var forderungen = new List<Forderung>();
        // Pairs each document claim with the document's own rounded absolute gross, which can
        // differ from the Bestimme-based gross of the claim.
        var dokumentPaare = new List<(Forderung, decimal)>();

        foreach (var d in dokumente ?? Enumerable.Empty<Dokument>())
        {
            if (d == null) continue;
            var typ = d.DokumentTyp?.Trim();
            var artRechnung = string.Equals(typ, TypRechnung, StringComparison.OrdinalIgnoreCase)
                           || string.Equals(typ, TypGutschrift, StringComparison.OrdinalIgnoreCase)
                           || string.Equals(typ, TypRechnungskorrektur, StringComparison.OrdinalIgnoreCase)
                           || AnzahlungsBetragRegel.IstAbschlagsartig(typ);
            if (!artRechnung) continue;
            if (IstEntwurf(d) || d.Storniert) continue;

            var zahlbetrag = AnzahlungsBetragRegel.Bestimme(d);

            // Document claims always hold absolute amounts, so a credit note is positive here,
            // unlike in AusDokumenten. The due date comes from the document date plus the payment
            // term in days.
            var f = new Forderung
            {
                Quelle = EuerVorgangQuelle.Dokument,
                QuelleId = d.ID,
                Nummer = d.Nr,
                Text = DokumentText(d, typ),
                Art = EuerVorgangArt.Einnahme,
                Netto = Math.Abs(zahlbetrag.Netto),
                Ust = Math.Abs(zahlbetrag.Ust),
                Brutto = Math.Abs(zahlbetrag.Brutto),
                Hinweis = zahlbetrag.Hinweis,
                FaelligAm = BribeRio.SharedModels.Tax.TaxDatum.AusZahlungsziel(d.Datum, d.ZahlungszielInTagen)
            };
            forderungen.Add(f);
            dokumentPaare.Add((f, Math.Round(Math.Abs(d.Brutto), 2)));
        }

        var belegModelle = belege ?? Enumerable.Empty<BelegModel>();

        // Each document is stored under its claim gross and under its document gross. If Bestimme
        // gives 300.00 and the document total is 1000.00, document 17 is found by both (17,
        // 300.00) and (17, 1000.00).
        var dokumentSchluessel = new Dictionary<(int Nr, decimal Brutto), Forderung>();
        foreach (var (f, bruttoDokument) in dokumentPaare)
        {
            Merke(dokumentSchluessel, f, f.Brutto);
            Merke(dokumentSchluessel, f, bruttoDokument);
        }

        foreach (var b in belegModelle)
        {
            if (b == null || b.IstStorniert || b.Archiviert) continue;

            var befund = SpiegelBefundZu(b, dokumentSchluessel, out var gespiegelte);
            // A voucher linked through DokumentId is dropped without a hint, because the document
            // claim already stands for it.
            if (befund == SpiegelBefund.UeberDieDokumentId)
                continue;
            // A voucher that matches only on number and amount is also dropped, but the matched
            // document claim gets a possible-duplicate hint.
            if (befund == SpiegelBefund.NurNummerUndBetrag)
            {
                MarkiereMoeglichenDoppelbeleg(gespiegelte);
                continue;
            }

            // Needs a positive id and a register set. Without the set no voucher counts as
            // registered, so an expense marked as Wirtschaftsgut gets AnlagegutOhneAfaRechnung.
            var imRegister =
                b.Id > 0
                && belegeMitAnlagegutImRegister != null
                && belegeMitAnlagegutImRegister.Contains(b.Id);
            var (art, hinweis) = OrdneBelegEin(b, imRegister);

            var istAusgabe = art == EuerVorgangArt.Ausgabe;
            // Kontierung is looked up only for expenses; all other kinds carry none.
            var kontierung = istAusgabe ? kontierungen?.Fuer(b.Id) : null;
            var kontierungsHinweis = KontierungsBefund(b, istAusgabe, imRegister, kontierungen, kontierung);

            // Non-expenses get EuerAbzugsart.Voll whatever the voucher stores, and the register
            // flag is set only for expenses. When the due date follows from the invoice date, the
            // claim has none.
            forderungen.Add(new Forderung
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
                Abzugsart = istAusgabe ? b.Abzugsart : EuerAbzugsart.Voll,
                KontierungsHinweis = kontierungsHinweis,
                AnlagegutImRegister = imRegister && art == EuerVorgangArt.Ausgabe,
                FaelligAm = b.FaelligkeitAusRechnungsdatum
                    ? null
                    : BribeRio.SharedModels.Tax.TaxDatum.OderNull(b.FaelligAm),
                RegelmaessigWiederkehrend = b.RegelmaessigWiederkehrend
            });
        }

        return forderungen;
    }

    /// <summary>
    /// Checks only expenses, and only when kontierungen is given. If the account cannot be
    /// resolved, the result is AnlageNichtAufloesbar when the voucher is neither marked as
    /// Wirtschaftsgut nor registered and is suspected to be an asset; otherwise it is
    /// KontierungNichtAufloesbar. A resolved asset or IstGwgKonto account is questioned only when
    /// the voucher is neither marked nor registered.
    /// </summary>
    static EuerHinweisGrund? KontierungsBefund(
        BelegModel b, bool istAusgabe, bool imRegister,
        BelegKontierungen? kontierungen, BelegKontierung? kontierung)
    {
        if (!istAusgabe || kontierungen == null) return null;

        if (kontierungen.IstNichtAufloesbar(b.Id))
            return !b.Wirtschaftsgut && !imRegister && kontierungen.HatAnlageverdacht(b.Id)
                ? EuerHinweisGrund.AnlageNichtAufloesbar
                : EuerHinweisGrund.KontierungNichtAufloesbar;

        if (b.Wirtschaftsgut || imRegister) return null;
        if (BribeRio.SharedModels.Tax.Euer.EuerKontenGliederung.IstAnlagekonto(kontierung))
            return EuerHinweisGrund.AnlagekontoOhneWirtschaftsgut;
        if (BribeRio.SharedModels.Tax.Euer.EuerKontenGliederung.IstGwgKonto(kontierung))
            return EuerHinweisGrund.GwgKontoOhneWirtschaftsgut;
        return null;
    }

    /// <summary>
    /// Only income vouchers can mirror a document, and a positive DokumentId decides before any key
    /// lookup. Otherwise the key is the number plus the rounded absolute gross: voucher 17 with
    /// gross -1000.004 looks up (17, 1000.00). A hit is handed back through gespiegelte.
    /// </summary>
    static SpiegelBefund SpiegelBefundZu(
        BelegModel b,
        Dictionary<(int Nr, decimal Brutto), Forderung> dokumentSchluessel,
        out Forderung? gespiegelte)
    {
        gespiegelte = null;
        if (b.Belegtyp != Belegtyp.Einnahme) return SpiegelBefund.Nein;

        if ((b.DokumentId ?? 0) > 0) return SpiegelBefund.UeberDieDokumentId;
        if (dokumentSchluessel.Count == 0) return SpiegelBefund.Nein;

        return dokumentSchluessel.TryGetValue(
                (b.BelegNr, Math.Round(Math.Abs(b.Brutto), 2)), out var f)
            ? Gespiegelt(f)
            : SpiegelBefund.Nein;

        SpiegelBefund Gespiegelt(Forderung dokumentForderung)
        {
            gespiegelte = dokumentForderung;
            return SpiegelBefund.NurNummerUndBetrag;
        }
    }

    /// <summary>
    /// The first claim stored under a key wins. A later document with the same number and gross
    /// does not replace it, and a document whose two grosses round the same is stored once.
    /// </summary>
    static void Merke(Dictionary<(int, decimal), Forderung> schluessel, Forderung f, decimal brutto)
    {
        var k = (f.Nummer, Math.Round(Math.Abs(brutto), 2));
        if (!schluessel.ContainsKey(k)) schluessel[k] = f; 
    }

    /// <summary>
    /// An existing hint on the document claim takes precedence; the duplicate hint only fills an
    /// empty one.
    /// </summary>
    static void MarkiereMoeglichenDoppelbeleg(Forderung? gespiegelte)
    {
        if (gespiegelte != null && gespiegelte.Hinweis == null)
            gespiegelte.Hinweis = EuerHinweisGrund.MoeglicherDoppelbeleg;
    }

    /// <summary>
    /// Judges each allocation with EuerZuordnungsRegel against the given context, or the empty Ohne
    /// context. KeinEreignis drops the allocation and OhneBezug gives a Neutral entry with the
    /// rule's reason. Otherwise the referenced claim becomes an entry of its kind for the amount
    /// paid.
    /// </summary>
    public static List<EuerVorgang> AusZahlungen(
        IEnumerable<ZahlungsZuordnung> zuordnungen,
        IEnumerable<Forderung> forderungen,
        EuerZuordnungsUmfeld? umfeld = null)
    {
        var vorgaenge = new List<EuerVorgang>();
        if (zuordnungen == null) return vorgaenge;

        var welt = umfeld ?? EuerZuordnungsUmfeld.Ohne;

        // Claims are indexed by (source, id); for repeated keys the first claim is kept, so
        // repeats do not make ToDictionary throw.
        var nachQuelle = (forderungen ?? Enumerable.Empty<Forderung>())
            .Where(f => f != null)
            .GroupBy(f => (f.Quelle, f.QuelleId))
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var zz in zuordnungen)
        {
            if (zz?.Zuordnung == null || zz.Transaktion == null) continue;
            var betrag = zz.Zuordnung.Betrag;
            var stichtag = zz.Wirksamkeitsdatum;
            var verwendungszweck = zz.Transaktion.Verwendungszweck ?? string.Empty;

            var befund = EuerZuordnungsRegel.Beurteile(zz, welt);
            if (befund.Wirkung == ZuordnungsWirkung.KeinEreignis)
                continue;

            // Here QuelleId is the transaction id, even though Quelle is set to Dokument.
            if (befund.Wirkung == ZuordnungsWirkung.OhneBezug)
            {
                vorgaenge.Add(new EuerVorgang
                {
                    Quelle = EuerVorgangQuelle.Dokument,
                    QuelleId = zz.Transaktion.Id,
                    Text = verwendungszweck,
                    Art = EuerVorgangArt.Neutral,
                    Brutto = betrag,
                    Zahlungsdatum = stichtag,
                    Hinweis = befund.Grund
                });
                continue;
            }

            // A document id takes priority over a voucher id; with neither, the key (Dokument, 0)
            // is looked up.
            var schluessel = zz.Zuordnung.DokumentId is int dok
                ? (EuerVorgangQuelle.Dokument, dok)
                : zz.Zuordnung.BelegId is int bel
                    ? (EuerVorgangQuelle.Beleg, bel)
                    : (EuerVorgangQuelle.Dokument, 0);

            // With no claim for the key, the entry is Neutral with ZahlungOhneForderung and keeps
            // the referenced source and id.
            if (!nachQuelle.TryGetValue(schluessel, out var quelle))
            {
                vorgaenge.Add(new EuerVorgang
                {
                    Quelle = schluessel.Item1,
                    QuelleId = schluessel.Item2,
                    Text = verwendungszweck,
                    Art = EuerVorgangArt.Neutral,
                    Brutto = betrag,
                    Zahlungsdatum = stichtag,
                    Hinweis = EuerHinweisGrund.ZahlungOhneForderung
                });
                continue;
            }

            // The entry's gross is the amount paid, not the claim's gross, so a partial payment
            // gives a partial entry; TeileBetrag gets the claim's net and gross for the split.
            var (teilNetto, teilUst) = ZahlungsLedger.TeileBetrag(
                betrag, quelle.Netto, quelle.Brutto);

            vorgaenge.Add(new EuerVorgang
            {
                Quelle = quelle.Quelle,
                QuelleId = quelle.QuelleId,
                Nummer = quelle.Nummer,
                Text = quelle.Text,
                Art = quelle.Art,
                Netto = teilNetto,
                Ust = teilUst,
                Brutto = betrag,
                Zahlungsdatum = stichtag,
                Hinweis = quelle.Hinweis
            });
        }

        return vorgaenge;
    }

    enum SpiegelBefund { Nein, UeberDieDokumentId, NurNummerUndBetrag }

    /// <summary>
    /// Only Einnahme, Ausgabe and Steuer give a kind other than Neutral. Depreciation is Neutral
    /// with AbschreibungNichtGerechnet, transfers and private movements are Neutral with no hint,
    /// and a null or unlisted type is Neutral with a hint saying which of the two.
    /// </summary>
    static (EuerVorgangArt art, EuerHinweisGrund? befund) OrdneBelegEin(
        BelegModel b, bool anlagegutImRegister = false)
    {
        switch (b.Belegtyp)
        {
            case Belegtyp.Einnahme:
                return (EuerVorgangArt.Einnahme, null);
            case Belegtyp.Ausgabe:
                return (EuerVorgangArt.Ausgabe, AusgabenHinweis(b, anlagegutImRegister));
            case Belegtyp.Steuer:
                return (EuerVorgangArt.Steuer, null);
            case Belegtyp.Abschreibung:
                return (EuerVorgangArt.Neutral, EuerHinweisGrund.AbschreibungNichtGerechnet);
            case Belegtyp.Umbuchung:
            case Belegtyp.Privatentnahme:
            case Belegtyp.Privateinlage:
                return (EuerVorgangArt.Neutral, null);
            default:
                return b.Belegtyp == null
                    ? (EuerVorgangArt.Neutral, EuerHinweisGrund.KeinBelegtyp)
                    : (EuerVorgangArt.Neutral, EuerHinweisGrund.BelegtypNichtEingeordnet);
        }
    }

    /// <summary>
    /// The asset check runs first, so a voucher carries at most one of the two hints.
    /// </summary>
    static EuerHinweisGrund? AusgabenHinweis(BelegModel b, bool anlagegutImRegister)
    {
        if (b.Wirtschaftsgut && !anlagegutImRegister)
            return EuerHinweisGrund.AnlagegutOhneAfaRechnung;
        if (SiehtNachFinanzamtAus(b))
            return EuerHinweisGrund.MoeglicheSteuerzahlungNichtGekennzeichnet;
        return null;
    }

    /// <summary>
    /// Looks only at vouchers with zero net and zero tax but a nonzero gross. It then searches
    /// category, external invoice number and payee, lowercased, for finanzamt, umsatzsteuer or
    /// voranmeldung. Net 0, tax 0, gross 1200 with payee "Finanzamt" matches.
    /// </summary>
    static bool SiehtNachFinanzamtAus(BelegModel b)
    {
        if (b.Netto != 0m || b.Ust != 0m || b.Brutto == 0m) return false;
        var anhaltspunkt = $"{b.Kategorie} {b.ExterneRechnungsNr} {b.ZahlungsempfaengerName}".ToLowerInvariant();
        return anhaltspunkt.Contains("finanzamt")
            || anhaltspunkt.Contains("umsatzsteuer")
            || anhaltspunkt.Contains("voranmeldung");
    }

    /// <summary>
    /// The text is the first non-blank of external invoice number, payee and category, then the
    /// Belegtyp name, then empty.
    /// </summary>
    static string BelegText(BelegModel b)
    {
        if (!string.IsNullOrWhiteSpace(b.ExterneRechnungsNr)) return b.ExterneRechnungsNr;
        if (!string.IsNullOrWhiteSpace(b.ZahlungsempfaengerName)) return b.ZahlungsempfaengerName;
        if (!string.IsNullOrWhiteSpace(b.Kategorie)) return b.Kategorie;
        return b.Belegtyp?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// The name is the customer's first and last name, or else the trimmed Liefername. The result
    /// is "type · name", or just the type when no name is found; a null type with a name gives " ·
    /// name".
    /// </summary>
    static string DokumentText(Dokument d, string? typ)
    {
        var mit = (d.KundeVorname + " " + d.KundeNachname).Trim();
        if (string.IsNullOrWhiteSpace(mit))
            mit = d.Liefername?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(mit) ? (typ ?? string.Empty) : typ + " · " + mit;
    }
}
