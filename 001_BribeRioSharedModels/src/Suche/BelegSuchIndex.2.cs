using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BribeRio.SharedModels;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Der Volltextindex über einen Beleg: sämtliche durchsuchbaren Felder samt Herkunft, zu einem Text hintereinander verkettet.
/// Jeder Eintrag kennt die Stelle im verketteten Text, an der er beginnt — so wird aus einer Trefferstelle die Angabe des Feldes.
///
/// Der Index wird gezielt entlang der Felder aufgebaut, die <see cref="BelegScnUtil.BaueDokumentSuchText"/> je Eingabemaske verwendet.
/// Er ist die feldscharfe Grundlage für spätere Begriffstreffer und Textauszüge.
/// </summary>
public sealed class BelegSuchIndex
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only these six prefixes are recognised; a number with any other country code gets no
    /// national spelling.
    /// </summary>
    private static readonly string[] Landesvorwahlen = { "+49", "0049", "+43", "0043", "+41", "0041" };

    private readonly BelegSuchEintrag[]? _eintraege;
    /// <summary>
    /// One byte per entry holds its field, so the field enum must stay below 256 values or the cast
    /// truncates.
    /// </summary>
    private readonly byte[] _felder;

    /// <summary>Der Fingerabdruck, wird beim Aufbau in derselben Schleife berechnet — eine zweite Durchmusterung entfällt.</summary>
    public long Fingerabdruck { get; }

    /// <summary>Die Einträge eines vollständig aufgebauten Index, mit Werten.</summary>
    /// <exception cref="InvalidOperationException"><see cref="BaueKompakt"/> hat den Index bewusst ohne Werte aufgebaut.</exception>
    public IReadOnlyList<BelegSuchEintrag> Eintraege => _eintraege
        ?? throw new InvalidOperationException("Kompakter Suchindex ohne Werte — für Fundstellen BelegSuchIndex.Baue verwenden.");

    /// <summary>True, wenn <see cref="Eintraege"/> verfügbar ist.</summary>
    public bool HatWerte => _eintraege is not null;

    /// <summary>
    /// Counts the field column, which exists even in a compact index, so this works where Eintraege
    /// throws.
    /// </summary>
    public int AnzahlEintraege => _felder.Length;

    /// <summary>Das Feld von Eintrag <paramref name="eintrag"/> — aus der kompakten Spalte, ohne Wert.</summary>
    internal BelegSuchFeld FeldVon(int eintrag) => (BelegSuchFeld)_felder[eintrag];

    /// <summary>Der verkettete, normalisierte Text aller Einträge, jeder mit '<see cref="Trenner"/>' abgeschlossen.</summary>
    internal string Text { get; }

    /// <summary>Startstelle jedes Eintrags im verketteten Text.</summary>
    internal int[] Starts { get; }

    /// <summary>Der verkettete Text nur der Nummern-Felder in kompakter Normalform, jeder Abschnitt mit '<see cref="Trenner"/>' abgeschlossen.</summary>
    internal string NummernText { get; }

    /// <summary>Startstelle jedes Abschnitts in <see cref="NummernText"/>.</summary>
    internal int[] NummernStarts { get; }

    /// <summary>Der Eintragsindex, aus dem jeder Abschnitt in <see cref="NummernText"/> stammt.</summary>
    internal int[] NummernEintrag { get; }

    /// <summary>
    /// The unit separator ends every entry, so a term cannot match across two neighbouring fields
    /// unless it contains this character itself.
    /// </summary>
    internal const char Trenner = '\u001F';

    /// <summary>Baut den Index eines Dokuments vollständig auf — mit allen Werten, für die Anzeige der Trefferstellen.</summary>
    public static BelegSuchIndex Baue(BelegSuchQuelle quelle)
    {
        // The list is needed here because the text and the entry offsets are built from it.
        var s = new Sammler(mitListe: true);
        Sammle(quelle, s);
        return new BelegSuchIndex(s.Liste!.ToArray(), s.Hash, mitWerten: true);
    }

    /// <summary>
    /// Baut den Index ohne die Werte auf: je Eintrag bleiben nur Feld und eingelesener Text.
    /// </summary>
    public static BelegSuchIndex BaueKompakt(BelegSuchQuelle quelle)
    {
        var s = new Sammler(mitListe: true);
        Sammle(quelle, s);
        return new BelegSuchIndex(s.Liste!.ToArray(), s.Hash, mitWerten: false);
    }

    /// <summary>Der Fingerabdruck von <see cref="Baue"/>, ohne den Text wirklich zusammenzusetzen.</summary>
    public static long BerechneFingerabdruck(BelegSuchQuelle quelle)
    {
        // Without a list only the hash runs, so this gives the same fingerprint as Baue without
        // allocating entries.
        var s = new Sammler(mitListe: false);
        Sammle(quelle, s);
        return s.Hash;
    }

    private BelegSuchIndex(BelegSuchEintrag[] eintraege, long fingerabdruck, bool mitWerten)
    {
        // The compact index drops the entry objects but still builds the same Text, Starts and
        // field column.
        _eintraege = mitWerten ? eintraege : null;
        _felder = new byte[eintraege.Length];
        Fingerabdruck = fingerabdruck;

        var text = new StringBuilder(eintraege.Length * 16);
        var starts = new int[eintraege.Length];

        var kompakt = new StringBuilder();
        var kompaktStarts = new List<int>();
        var kompaktEintrag = new List<int>();

        for (var i = 0; i < eintraege.Length; i++)
        {
            // The field is stored before any text, so FeldVon works for every entry index
            // regardless of mode.
            _felder[i] = (byte)eintraege[i].Feld;

            var normalisiert = SuchNormalisierung.Normalisiere(eintraege[i].Wert);
            // Starts must stay ascending for the binary search; each start is the length before
            // the append, so empty normalised values give equal starts.
            starts[i] = text.Length;
            text.Append(normalisiert).Append(Trenner);

            // Alle Nummern werden einmal auf ihre alphanumerische Form gebracht und verknüpft — so kann eine Nummer den
            // Vorgang treffen, dessen Wert sie nur mit Bindestrich oder anderen Trennern enthält.
            if (BelegSuchFeldInfo.IstNummer(eintraege[i].Feld))
            {
                // The compact sections index only number fields, so NummernEintrag maps a section
                // back to its entry index in Starts.
                kompaktStarts.Add(kompakt.Length);
                kompaktEintrag.Add(i);
                kompakt.Append(SuchNormalisierung.Kompakt(normalisiert)).Append(Trenner);
            }
        }

        Text = text.ToString();
        Starts = starts;
        NummernText = kompakt.ToString();
        NummernStarts = kompaktStarts.ToArray();
        NummernEintrag = kompaktEintrag.ToArray();
    }

    /// <summary>Der Eintrag, zu dem Stelle <paramref name="stelle"/> des verketteten Textes gehört.</summary>
    internal int EintragAn(int stelle) => Suche(Starts, stelle);

    /// <summary>
    /// The end includes the trailing separator, because it is the next entry's start or the text
    /// length.
    /// </summary>
    internal int EndeVon(int eintrag) =>
        eintrag + 1 < Starts.Length ? Starts[eintrag + 1] : Text.Length;

    /// <summary>Der Nummern-Eintrag, zu dem Stelle <paramref name="stelle"/> des kompakten Textes gehört.</summary>
    internal int NummernEintragAn(int stelle) => NummernEintrag[Suche(NummernStarts, stelle)];

    internal int NummernEndeVon(int abschnitt) =>
        abschnitt + 1 < NummernStarts.Length ? NummernStarts[abschnitt + 1] : NummernText.Length;

    /// <summary>Der Abschnitt von <see cref="NummernText"/>, zu dem Stelle <paramref name="stelle"/> gehört.</summary>
    internal int NummernAbschnittAn(int stelle) => Suche(NummernStarts, stelle);

    /// <summary>
    /// Returns the last start not greater than stelle; for starts 0, 5, 12 and stelle 7 the search
    /// gives ~2, so the entry is 1. A position before the first start gives -1.
    /// </summary>
    private static int Suche(int[] starts, int stelle)
    {
        var pos = Array.BinarySearch(starts, stelle);
        // Equal starts from empty entries make an exact hit land on any of them, not necessarily
        // the last.
        return pos >= 0 ? pos : ~pos - 1;
    }

    /// <summary>
    /// Die durchsuchbaren Felder, in derselben Abdeckung wie <see cref="BelegScnUtil.BaueDokumentSuchText"/> — allein die Einleitung
    /// und die letzte Info, die der Suchtext durch die Dokumentzeilen mitzieht, kommen erst mit der Quelle hinzu.
    /// </summary>
    private static void Sammle(BelegSuchQuelle quelle, Sammler s)
    {
        var d = quelle.Beleg;

        void Add(BelegSuchFeld feld, string? wert, int positionNr = 0, string? zusatz = null)
            => s.Add(feld, wert, positionNr, zusatz);

        // ---- Kopf und Vorgang ----
        var nummer = d.Nr.ToString(Invariant);
        // The plain number always comes first; a printed number is added only when it differs
        // after trimming.
        Add(BelegSuchFeld.Nummer, nummer);
        if (!string.IsNullOrWhiteSpace(quelle.NummerGedruckt) && quelle.NummerGedruckt.Trim() != nummer)
            Add(BelegSuchFeld.NummerGedruckt, quelle.NummerGedruckt);

        Add(BelegSuchFeld.Belegart, d.DokumentTyp);
        // Gleich treats an empty display value as equal, so an empty label is never added as a
        // second entry.
        if (!Gleich(quelle.BelegartAnzeige, d.DokumentTyp))
            Add(BelegSuchFeld.Belegart, quelle.BelegartAnzeige);

        Add(BelegSuchFeld.Status, d.DokumentStatus);
        if (!Gleich(quelle.StatusAnzeige, d.DokumentStatus))
            Add(BelegSuchFeld.Status, quelle.StatusAnzeige);

        Add(BelegSuchFeld.Titel, d.Titel);
        Add(BelegSuchFeld.Bestellnummer, d.OrderNumber);
        Add(BelegSuchFeld.ExterneNummer, d.ExterneRechnungsNr);
        Add(BelegSuchFeld.ProjektNummer, d.ProjektNr);
        Add(BelegSuchFeld.Herkunft, d.Herkunft);
        // Zero or negative order IDs are skipped so that "0" is not indexed.
        if (d.EbayOrderID > 0)
            Add(BelegSuchFeld.EbayBestellung, d.EbayOrderID.ToString(Invariant));
        Add(BelegSuchFeld.Zahlungsart, d.Zahlungsmethode);
        Add(BelegSuchFeld.Zahlungsfrist, d.Zahlungsfrist);
        Add(BelegSuchFeld.ErstelltVon, d.AngelegtVonAnzeige);
        var erstelltVon = d.BenutzerFirma?.Benutzername;
        if (!Gleich(erstelltVon, d.AngelegtVonAnzeige))
            Add(BelegSuchFeld.ErstelltVon, erstelltVon);
        Add(BelegSuchFeld.EingangsbelegNummer, d.BelegBelegNr);
        Add(BelegSuchFeld.Endkunde, d.EndkundeName);
        Add(BelegSuchFeld.Lieferant, d.LieferantName);
        Add(BelegSuchFeld.FirmenZusatz, d.FirmenNameZusatz);
        Add(BelegSuchFeld.UstIdBeleg, d.KundeUstIdNrSnapshot);
        Add(BelegSuchFeld.Stornogrund, d.StornoBemerkung);
        Add(BelegSuchFeld.Verlustgrund, d.AngebotVerlustBemerkung);
        Add(BelegSuchFeld.Preisrahmen, d.PreisrahmenHinweis);

        // ---- Empfänger ----
        var kundeName = Verbinde(" ", d.KundeVorname, d.KundeNachname);
        Add(BelegSuchFeld.KundeName, kundeName);
        var kunde = quelle.Kunde;
        if (kunde is not null)
        {
            var stammName = Verbinde(" ", kunde.Vorname, kunde.Nachname);
            // The master-data name is added only when it differs from the name copied onto the
            // document.
            if (!Gleich(stammName, kundeName))
                Add(BelegSuchFeld.KundeStammName, stammName);
            Add(BelegSuchFeld.KundenNummer, kunde.KundenNr);
            Add(BelegSuchFeld.KundeFirma, kunde.FirmaNameZusatz);
            Add(BelegSuchFeld.KundeAnsprechpartner, kunde.Ansprechpartner);
            Add(BelegSuchFeld.KundeStrasse, kunde.Strasse);
            Add(BelegSuchFeld.KundeOrt, Verbinde(" ", kunde.PLZ, kunde.Ort));
            Add(BelegSuchFeld.KundeLand, kunde.Land);
            s.AddVerschieden(BelegSuchFeld.KundeEmail, kunde.Email, kunde.EmailRechnung, kunde.EmailERechnung, kunde.EmailZusatz);
            // The national forms sit next to the raw numbers, so "+49 30 123" also matches "030
            // 123"; AddVerschieden drops a form already present.
            s.AddVerschieden(BelegSuchFeld.KundeTelefon, kunde.Telefonnumer1, kunde.Telefonnumer2,
                TelefonNational(kunde.Telefonnumer1), TelefonNational(kunde.Telefonnumer2));
            s.AddVerschieden(BelegSuchFeld.KundeUstId, kunde.UstIdNr, kunde.UmsatzsteuerID);
            Add(BelegSuchFeld.KundeSteuernummer, kunde.Steuernummer);
            Add(BelegSuchFeld.KundeGruppe, kunde.Kundengruppe);
            Add(BelegSuchFeld.KundeInterneNummer, kunde.InterneNr);
            Add(BelegSuchFeld.KundeBenutzername, kunde.Username);
            Add(BelegSuchFeld.KundeTags, kunde.Tags);
            s.AddVerschieden(BelegSuchFeld.KundeFreitext, kunde.FreierText1, kunde.FreierText2, kunde.FreierText3, kunde.FreierText4);
        }

        // ---- Lieferanschrift ----
        Add(BelegSuchFeld.LieferName, d.Liefername);
        Add(BelegSuchFeld.LieferStrasse, d.Lieferstrasse);
        Add(BelegSuchFeld.LieferOrt, Verbinde(" ", d.LieferPlz, d.LieferOrt));
        Add(BelegSuchFeld.LieferLand, d.LieferLand);

        // ---- Positionen ----
        if (d.Positionen is not null)
        {
            for (var i = 0; i < d.Positionen.Count; i++)
            {
                var p = d.Positionen[i];
                // Null positions are skipped but still count, so position numbers keep matching
                // the list index plus one.
                if (p is null) continue;
                var nr = i + 1;

                Add(BelegSuchFeld.PosArtikelNummer, p.ArtikelNr, nr);
                Add(BelegSuchFeld.PosBezeichnung, p.Bezeichnung, nr);
                Add(BelegSuchFeld.PosBeschreibung, OhneHtml(p.Beschreibung), nr);
                Add(BelegSuchFeld.PosHersteller, p.Hersteller, nr);
                Add(BelegSuchFeld.PosHerstellerNummer, p.HerstellerNummer, nr);
                Add(BelegSuchFeld.PosSeriennummer, p.Seriennummer, nr);
                Add(BelegSuchFeld.PosBestellnummer, p.OrderNumber, nr);
                Add(BelegSuchFeld.PosExterneNummer, p.ExterneNr, nr);
                Add(BelegSuchFeld.PosVariante, p.VariationDetails, nr);
                Add(BelegSuchFeld.PosKennung, p.CustomLabel, nr);
            }
        }

        // ---- Freitext ----
        Add(BelegSuchFeld.Bemerkung, d.Bemerkung);
        Add(BelegSuchFeld.Kundeninfo, d.KundenInfo);
        Add(BelegSuchFeld.Einleitungstext, quelle.Einleitungstext);
        Add(BelegSuchFeld.Schlusstext, quelle.Schlusstext);
        Add(BelegSuchFeld.SchreibenBetreff, d.SchreibenBetreff);
        Add(BelegSuchFeld.SchreibenText, OhneHtml(d.SchreibenHtml));

        // ---- Versand und Verweise ----
        Add(BelegSuchFeld.Sendungsnummer, d.TrackingNumber);
        Add(BelegSuchFeld.Versanddienst, d.VersandCarrierCode);
        s.AddVerweise(d.RechnungVerweise, "RE");
        s.AddVerweise(d.AuftragVerweise, "AU");
        s.AddVerweise(d.LieferscheinVerweise, "LI");
        s.AddVerweise(d.AngebotVerweise, "AN");
        s.AddVerweise(d.KorrekturVerweise, "KR");
        s.AddVerweise(d.MahnungVerweise, "MA");

        // ---- Beträge ----
        s.AddBetrag(BelegSuchFeld.Betrag, d.Brutto);
        s.AddBetrag(BelegSuchFeld.Netto, d.Netto);
        s.AddBetrag(BelegSuchFeld.Umsatzsteuer, d.Ust);
        s.AddBetrag(BelegSuchFeld.Bezahlt, d.GesamtBezahltBetrag);
        // Open and credit amounts, and shipping costs, are added only when positive, so zero
        // totals do not flood the index.
        if (d.ZahlungseingangOffenerBetrag > 0) s.AddBetrag(BelegSuchFeld.Offen, d.ZahlungseingangOffenerBetrag);
        if (d.ZahlungseingangGuthabenBetrag > 0) s.AddBetrag(BelegSuchFeld.Guthaben, d.ZahlungseingangGuthabenBetrag);
        s.AddBetrag(BelegSuchFeld.Rabatt, d.Rabatt);
        if (d.Versandkosten > 0) s.AddBetrag(BelegSuchFeld.Versandkosten, d.Versandkosten);
        if (d.Mahnstufe is not null) Add(BelegSuchFeld.Mahnstufe, d.Mahnstufe.Value.ToString(Invariant));

        // ---- Daten ----
        s.AddDatum(BelegSuchFeld.Datum, d.Datum);
        s.AddDatum(BelegSuchFeld.Faelligkeit, d.Faelligkeitsdatum);
        s.AddDatum(BelegSuchFeld.ErstelltAm, d.AngelegtAm);
        s.AddDatum(BelegSuchFeld.Leistungsdatum, d.LeistungsdatumVon);
        // Both bounds of the service period go into the same field, so one field can have two
        // dates.
        s.AddDatum(BelegSuchFeld.Leistungsdatum, d.LeistungsdatumBis);
        s.AddDatum(BelegSuchFeld.Lieferdatum, d.LieferDatum);
        s.AddDatum(BelegSuchFeld.Zahlungsdatum, d.ZahlungseingangDatum);
        s.AddDatum(BelegSuchFeld.GueltigBis, d.AngebotGueltigBis);
    }

    /// <summary>
    /// Not symmetric: an empty a counts as equal whatever b is, which suppresses the optional extra
    /// value.
    /// </summary>
    private static bool Gleich(string? a, string? b) =>
        string.IsNullOrWhiteSpace(a) || string.Equals(
            SuchNormalisierung.Normalisiere(a), SuchNormalisierung.Normalisiere(b), StringComparison.Ordinal);

    /// <summary>
    /// Blank parts are dropped before joining, so a missing first name gives "Nachname" with no
    /// leading space.
    /// </summary>
    private static string? Verbinde(string trenner, params string?[] teile) =>
        string.Join(trenner, teile.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()));

    /// <summary>
    /// Die nationale Schreibweise einer Telefonnummer mit deutscher, österreichischer oder schweizerischer Landesvorwahl —
    /// "+49 (0) 30 123" wird zu "030 123". Null, wenn keine dieser Vorwahlen vorne steht.
    /// </summary>
    public static string? TelefonNational(string? nummer)
    {
        if (string.IsNullOrWhiteSpace(nummer)) return null;

        var n = nummer.Trim();
        foreach (var vorwahl in Landesvorwahlen)
        {
            if (!n.StartsWith(vorwahl, StringComparison.Ordinal)) continue;

            // Separators after the prefix are removed so that "+49-30" and "+49 30" give the same
            // result.
            var rest = n.Substring(vorwahl.Length).TrimStart(' ', '-', '/');
            if (rest.StartsWith("(0)", StringComparison.Ordinal))
                rest = rest.Substring(3).TrimStart(' ', '-', '/');

            // Only a rest starting with a digit counts as a phone number; anything else after the
            // prefix gives null.
            if (rest.Length == 0 || !char.IsDigit(rest[0])) return null;
            // Exactly one leading zero is added; a rest that already has one is kept, so "+49 030"
            // does not become "0030".
            return rest.StartsWith('0') ? rest : "0" + rest;
        }

        return null;
    }

    /// <summary>Der Text eines HTML-Felds ohne Tags und mit aufgelösten Entitäten, auf eine Zeile gebracht.</summary>
    public static string OhneHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;
        // Text without '<' or '&' is returned unchanged, line breaks included; only markup goes
        // through the single-line step.
        if (html.IndexOf('<') < 0 && html.IndexOf('&') < 0) return html;
        return SuchMarkierung.Einzeilig(WebUtility.HtmlDecode(_htmlTag.Replace(html, " ")));
    }

    private sealed class Sammler
    {
        public List<BelegSuchEintrag>? Liste { get; }
        /// <summary>
        /// FNV-1a 64-bit offset basis; each step multiplies by the 64-bit FNV prime, wrapping in
        /// unchecked.
        /// </summary>
        public long Hash { get; private set; } = 1469598103934665603L;

        public Sammler(bool mitListe) => Liste = mitListe ? new(64) : null;

        public void Add(BelegSuchFeld feld, string? wert, int positionNr = 0, string? zusatz = null)
        {
            // Blank values neither become entries nor change the hash, so adding an empty field
            // leaves the fingerprint alone.
            if (string.IsNullOrWhiteSpace(wert)) return;
            Liste?.Add(new BelegSuchEintrag(feld, wert, positionNr, zusatz));

            unchecked
            {
                Hash = (Hash ^ (int)feld) * 1099511628211L;
                Hash = (Hash ^ positionNr) * 1099511628211L;
                Hash = (Hash ^ wert.Length) * 1099511628211L;
                // string.GetHashCode is randomised per process in .NET, so the fingerprint is only
                // comparable within one process run.
                Hash = (Hash ^ wert.GetHashCode()) * 1099511628211L;
                if (zusatz is not null) Hash = (Hash ^ zusatz.GetHashCode()) * 1099511628211L;
            }
        }

        /// <summary>Mehrere Schreibweisen desselben Feldes: jede erscheint einmal.</summary>
        public void AddVerschieden(BelegSuchFeld feld, params string?[] werte)
        {
            var gesehen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var wert in werte)
            {
                if (string.IsNullOrWhiteSpace(wert)) continue;
                // Duplicates are judged on the normalised form, but the first raw spelling is what
                // gets stored.
                if (gesehen.Add(SuchNormalisierung.Normalisiere(wert))) Add(feld, wert);
            }
        }

        public void AddVerweise(IReadOnlyList<VerknuepfterBelegVerweis>? verweise, string kuerzel)
        {
            if (verweise is null) return;
            foreach (var v in verweise)
                if (v is not null) Add(BelegSuchFeld.VerknuepfterBeleg, v.NrText, 0, kuerzel);
        }

        /// <summary>
        /// Beträge werden in ihren beiden verbreiteten deutschen Schreibweisen eingelesen — mit Komma und Tausenderpunkt,
        /// sowie ohne Tausendertrennung. So findet eine Eingabe "1.234,56" wie auch "1234,56" denselben Wert.
        /// </summary>
        public void AddBetrag(BelegSuchFeld feld, decimal wert)
        {
            foreach (var schreibweise in RechnungSucheMatcher.BetragSchreibweisen(wert))
                Add(feld, schreibweise);
        }

        public void AddDatum(BelegSuchFeld feld, DateTime? wert)
        {
            // Null dates and dates up to year 1900 are treated as unset and skipped.
            if (wert is not { Year: > 1900 } d) return;
            Add(feld, d.ToString("dd.MM.yyyy", Invariant));
        }
    }

    private static readonly System.Text.RegularExpressions.Regex _htmlTag =
        new(@"<[^>]+>", RegexOptions.Compiled);
}
