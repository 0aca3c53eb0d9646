/*
 * Turns a document and its optional customer record into a flat list of entries (field, value,
 * position number, tag) and builds a normalized search text from them, with a separator after
 * every entry. Number-type fields also go into a second text in compacted form. Sammle walks
 * header fields, customer data, delivery address, positions, links, amounts and dates in a fixed
 * order. It feeds each value to a Sammler, which records the entry and also folds it into a
 * running 64-bit fingerprint. The builders differ only in whether entries are filtered and whether
 * values are kept. The offset helpers map a character position in either text back to its entry by
 * binary search over the start arrays.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Suche;

/// <summary>
/// Durchsuchbarer Index eines Belegs: alle Felder in einen Text zusammengezogen —
/// normalisiert (Umlaute, Groß/Klein, Trennzeichen), mit Trennzeichen zwischen den
/// Feldern, damit keine Suche über die Grenzen zweier Felder hinweg trifft.
/// </summary>
public sealed class BelegSuchIndex
{
    /// <summary>
    /// Appended after every entry, including the last, so each entry's span in Text runs from its
    /// start up to and including one separator.
    /// </summary>
    internal const char Trenner = '\u001F';

    /// <summary>
    /// Original-Einträge für Fundstellen. Fehlen,
    /// wenn der Index mit <c>BaueKompakt</c> gebaut ist.
    /// </summary>
    private readonly BelegSuchEintrag[]? _eintraege;

    /// <summary>
    /// Je Eintrag: der Feldcode — auch im kompakten Index vorhanden.
    /// </summary>
    private readonly byte[] _felder;

    /// <summary>
    /// Both texts are built in one pass over the entries. Field codes are stored as bytes whether
    /// or not the values are kept, so FeldVon and AnzahlEintraege also work on a compact index.
    /// </summary>
    private BelegSuchIndex(BelegSuchEintrag[] eintraege, long fingerabdruck, bool mitWerten)
    {
        _eintraege = mitWerten ? eintraege : null;
        _felder = new byte[eintraege.Length];
        Fingerabdruck = fingerabdruck;

        // Capacity is only a size estimate of 16 characters per entry; the builder grows past it
        // as needed.
        var volltext = new StringBuilder(eintraege.Length * 16);
        var nummernText = new StringBuilder();
        var starts = new int[eintraege.Length];
        var nummernStarts = new List<int>();
        var nummernEintrag = new List<int>();
        for (var i = 0; i < eintraege.Length; i++)
        {
            _felder[i] = (byte)eintraege[i].Feld;
            var normal = SuchNormalisierung.Normalisiere(eintraege[i].Wert);
            // The start is recorded before appending, and every entry adds at least the separator,
            // so Starts is strictly increasing even for values that normalize to nothing; Suche's
            // binary search relies on this.
            starts[i] = volltext.Length;
            volltext.Append(normal).Append(Trenner);
            if (BelegSuchFeldInfo.IstNummer(eintraege[i].Feld))
            {
                // NummernStarts holds offsets into NummernText, and NummernEintrag maps each
                // number section back to its index in the full entry list. For example, if entries
                // 0 and 3 are number fields, NummernEintrag is [0, 3].
                nummernStarts.Add(nummernText.Length);
                nummernEintrag.Add(i);
                nummernText.Append(SuchNormalisierung.Kompakt(normal)).Append(Trenner);
            }
        }

        Text = volltext.ToString();
        Starts = starts;
        NummernText = nummernText.ToString();
        NummernStarts = nummernStarts.ToArray();
        NummernEintrag = nummernEintrag.ToArray();
    }

    /// <summary>Fingerabdruck der Quelldaten.</summary>
    public long Fingerabdruck { get; }

    /// <summary>Die Felder dieses Belegs — mit Herkunft, für Fundstellen.</summary>
    public IReadOnlyList<BelegSuchEintrag> Eintraege =>
        _eintraege ?? throw new System.InvalidOperationException(
            "Kompakter Suchindex ohne Werte — für Fundstellen BelegSuchIndex.Baue verwenden.");

    /// <summary>Ob der Index die Werte hält (Fundstellen möglich) oder nur den Suchtext.</summary>
    public bool HatWerte => _eintraege is not null;

    /// <summary>Eintragsanzahl, unabhängig davon, ob der Index die Werte hält.</summary>
    public int AnzahlEintraege => _felder.Length;

    internal BelegSuchFeld FeldVon(int eintrag) => (BelegSuchFeld)_felder[eintrag];

    internal string Text { get; }
    internal int[] Starts { get; }
    internal string NummernText { get; }
    internal int[] NummernStarts { get; }
    internal int[] NummernEintrag { get; }

    /// <summary>Baut den Index aus allen Daten, die der vorhandene Beleg mitbringt.</summary>
    public static BelegSuchIndex Baue(BelegSuchQuelle quelle)
    {
        var sammler = new Sammler(true);
        Sammle(quelle, sammler);
        return new BelegSuchIndex(sammler.Liste!.ToArray(), sammler.Hash, true);
    }

    /// <summary>Baut den verkleinerten Index — nur die Felder, die <paramref name="behalten"/> durchlässt.</summary>
    public static BelegSuchIndex Baue(BelegSuchQuelle quelle, System.Func<BelegSuchEintrag, bool> behalten)
    {
        System.ArgumentNullException.ThrowIfNull(behalten);
        var sammler = new Sammler(mitListe: true);
        Sammle(quelle, sammler);
        // The fingerprint comes from every collected entry, including those the filter drops, so
        // it matches the unfiltered build for the same source.
        return new BelegSuchIndex(sammler.Liste!.Where(behalten).ToArray(), sammler.Hash, true);
    }

    /// <summary>
    /// Index ohne Werte: nur der normalisierte Suchtext, keine Fundstellen.
    /// </summary>
    public static BelegSuchIndex BaueKompakt(BelegSuchQuelle quelle)
    {
        // The list is still collected because the constructor needs the values to build the texts;
        // it discards them afterwards.
        var sammler = new Sammler(mitListe: true);
        Sammle(quelle, sammler);
        return new BelegSuchIndex(sammler.Liste!.ToArray(), sammler.Hash, false);
    }

    /// <summary>
    /// Nur der Fingerabdruck, ohne einen Index zu bauen.
    /// </summary>
    public static long BerechneFingerabdruck(BelegSuchQuelle quelle)
    {
        // Without a list, Sammler only updates the hash, so no entries are allocated.
        var sammler = new Sammler(mitListe: false);
        Sammle(quelle, sammler);
        return sammler.Hash;
    }

    internal int EintragAn(int stelle) => Suche(Starts, stelle);

    /// <summary>
    /// Translates a position in NummernText into the index of the entry in the full list, not the
    /// section index.
    /// </summary>
    internal int NummernEintragAn(int stelle) => NummernEintrag[Suche(NummernStarts, stelle)];

    /// <summary>
    /// The end is exclusive and includes the trailing separator, because the next start lies just
    /// past it.
    /// </summary>
    internal int EndeVon(int eintrag)
        => eintrag + 1 < Starts.Length ? Starts[eintrag + 1] : Text.Length;

    internal int NummernEndeVon(int abschnitt)
        => abschnitt + 1 < NummernStarts.Length ? NummernStarts[abschnitt + 1] : NummernText.Length;

    internal int NummernAbschnittAn(int stelle) => Suche(NummernStarts, stelle);

    /// <summary>
    /// Returns the entry whose start is at or before the position. With starts [0, 3, 9] and
    /// position 5, BinarySearch returns ~2, so ~(~2) - 1 = 1. A position before 0 would give -1.
    /// </summary>
    private static int Suche(int[] starts, int stelle)
    {
        var i = System.Array.BinarySearch(starts, stelle);
        return i >= 0 ? i : ~i - 1;
    }

    private static void Sammle(BelegSuchQuelle quelle, Sammler s)
    {
        var beleg = quelle.Beleg;
        // Invariant culture keeps the number free of culture-specific formatting. The number is
        // never blank, so it is always the first entry.
        var nummer = beleg.Nr.ToString(Invariant);
        s.Add(BelegSuchFeld.Nummer, nummer);
        // The printed number is added only when it is non-blank and differs from the internal
        // number after trimming.
        if (!string.IsNullOrWhiteSpace(quelle.NummerGedruckt) && quelle.NummerGedruckt.Trim() != nummer)
        {
            s.Add(BelegSuchFeld.NummerGedruckt, quelle.NummerGedruckt);
        }
        s.Add(BelegSuchFeld.Belegart, beleg.DokumentTyp);
        // The display text is added as a second entry of the same field only when it is non-blank
        // and normalizes differently from the stored code.
        if (!Gleich(quelle.BelegartAnzeige, beleg.DokumentTyp))
        {
            s.Add(BelegSuchFeld.Belegart, quelle.BelegartAnzeige);
        }
        s.Add(BelegSuchFeld.Status, beleg.DokumentStatus);
        if (!Gleich(quelle.StatusAnzeige, beleg.DokumentStatus))
        {
            s.Add(BelegSuchFeld.Status, quelle.StatusAnzeige);
        }
        s.Add(BelegSuchFeld.Titel, beleg.Titel);
        s.Add(BelegSuchFeld.Bestellnummer, beleg.OrderNumber);
        s.Add(BelegSuchFeld.ExterneNummer, beleg.ExterneRechnungsNr);
        s.Add(BelegSuchFeld.ProjektNummer, beleg.ProjektNr);
        s.Add(BelegSuchFeld.Herkunft, beleg.Herkunft);
        if (beleg.EbayOrderID > 0)
        {
            s.Add(BelegSuchFeld.EbayBestellung, beleg.EbayOrderID.ToString(Invariant));
        }
        s.Add(BelegSuchFeld.Zahlungsart, beleg.Zahlungsmethode);
        s.Add(BelegSuchFeld.Zahlungsfrist, beleg.Zahlungsfrist);
        s.Add(BelegSuchFeld.ErstelltVon, beleg.AngelegtVonAnzeige);
        // The account may be missing; the null then counts as equal in Gleich and is not added.
        var erstelltVon = beleg.BenutzerFirma?.Benutzername;
        if (!Gleich(erstelltVon, beleg.AngelegtVonAnzeige))
        {
            s.Add(BelegSuchFeld.ErstelltVon, erstelltVon);
        }
        s.Add(BelegSuchFeld.EingangsbelegNummer, beleg.BelegBelegNr);
        s.Add(BelegSuchFeld.Endkunde, beleg.EndkundeName);
        s.Add(BelegSuchFeld.Lieferant, beleg.LieferantName);
        s.Add(BelegSuchFeld.FirmenZusatz, beleg.FirmenNameZusatz);
        s.Add(BelegSuchFeld.UstIdBeleg, beleg.KundeUstIdNrSnapshot);
        s.Add(BelegSuchFeld.Stornogrund, beleg.StornoBemerkung);
        s.Add(BelegSuchFeld.Verlustgrund, beleg.AngebotVerlustBemerkung);
        s.Add(BelegSuchFeld.Preisrahmen, beleg.PreisrahmenHinweis);

        // Verbinde drops blank parts and trims the rest, so (" Ab", null, "Cd ") becomes "Ab Cd".
        // The result is compared with the master-record name below.
        var kundeName = Verbinde(" ", beleg.KundeVorname, beleg.KundeNachname);
        s.Add(BelegSuchFeld.KundeName, kundeName);
        // All customer master fields depend on this record being present.
        if (quelle.Kunde is { } k)
        {
            var stammName = Verbinde(" ", k.Vorname, k.Nachname);
            if (!Gleich(stammName, kundeName))
            {
                s.Add(BelegSuchFeld.KundeStammName, stammName);
            }
            s.Add(BelegSuchFeld.KundenNummer, k.KundenNr);
            s.Add(BelegSuchFeld.KundeFirma, k.FirmaNameZusatz);
            s.Add(BelegSuchFeld.KundeAnsprechpartner, k.Ansprechpartner);
            s.Add(BelegSuchFeld.KundeStrasse, k.Strasse);
            s.Add(BelegSuchFeld.KundeOrt, Verbinde(" ", k.PLZ, k.Ort));
            s.Add(BelegSuchFeld.KundeLand, k.Land);
            s.AddVerschieden(BelegSuchFeld.KundeEmail, k.Email, k.EmailRechnung, k.EmailERechnung, k.EmailZusatz);
            // Raw numbers come first, so with duplicates AddVerschieden keeps the raw spelling,
            // while the national forms add dial-in variants such as "0151…" for "+49 151…".
            s.AddVerschieden(BelegSuchFeld.KundeTelefon,
                k.Telefonnumer1, k.Telefonnumer2,
                TelefonNational(k.Telefonnumer1), TelefonNational(k.Telefonnumer2));
            s.AddVerschieden(BelegSuchFeld.KundeUstId, k.UstIdNr, k.UmsatzsteuerID);
            s.Add(BelegSuchFeld.KundeSteuernummer, k.Steuernummer);
            s.Add(BelegSuchFeld.KundeGruppe, k.Kundengruppe);
            s.Add(BelegSuchFeld.KundeInterneNummer, k.InterneNr);
            s.Add(BelegSuchFeld.KundeBenutzername, k.Username);
            s.Add(BelegSuchFeld.KundeTags, k.Tags);
            s.AddVerschieden(BelegSuchFeld.KundeFreitext, k.FreierText1, k.FreierText2, k.FreierText3, k.FreierText4);
        }

        s.Add(BelegSuchFeld.LieferName, beleg.Liefername);
        s.Add(BelegSuchFeld.LieferStrasse, beleg.Lieferstrasse);
        s.Add(BelegSuchFeld.LieferOrt, Verbinde(" ", beleg.LieferPlz, beleg.LieferOrt));
        s.Add(BelegSuchFeld.LieferLand, beleg.LieferLand);

        // A null list yields a null count, so the lifted comparison is false and the loop does not
        // run.
        for (var i = 0; i < beleg.Positionen?.Count; i++)
        {
            var p = beleg.Positionen[i];
            if (p is null)
            {
                continue;
            }
            // Position numbers follow the list index from 1, so skipping a null position leaves a
            // gap instead of renumbering the ones after it.
            var nr = i + 1;
            s.Add(BelegSuchFeld.PosArtikelNummer, p.ArtikelNr, nr);
            s.Add(BelegSuchFeld.PosBezeichnung, p.Bezeichnung, nr);
            s.Add(BelegSuchFeld.PosBeschreibung, OhneHtml(p.Beschreibung), nr);
            s.Add(BelegSuchFeld.PosHersteller, p.Hersteller, nr);
            s.Add(BelegSuchFeld.PosHerstellerNummer, p.HerstellerNummer, nr);
            s.Add(BelegSuchFeld.PosSeriennummer, p.Seriennummer, nr);
            s.Add(BelegSuchFeld.PosBestellnummer, p.OrderNumber, nr);
            s.Add(BelegSuchFeld.PosExterneNummer, p.ExterneNr, nr);
            s.Add(BelegSuchFeld.PosVariante, p.VariationDetails, nr);
            s.Add(BelegSuchFeld.PosKennung, p.CustomLabel, nr);
        }

        s.Add(BelegSuchFeld.Bemerkung, beleg.Bemerkung);
        s.Add(BelegSuchFeld.Kundeninfo, beleg.KundenInfo);
        s.Add(BelegSuchFeld.Einleitungstext, quelle.Einleitungstext);
        s.Add(BelegSuchFeld.Schlusstext, quelle.Schlusstext);
        s.Add(BelegSuchFeld.SchreibenBetreff, beleg.SchreibenBetreff);
        s.Add(BelegSuchFeld.SchreibenText, OhneHtml(beleg.SchreibenHtml));
        s.Add(BelegSuchFeld.Sendungsnummer, beleg.TrackingNumber);
        s.Add(BelegSuchFeld.Versanddienst, beleg.VersandCarrierCode);

        // Each link list passes its own short code as the tag, which goes into the fingerprint
        // along with the link number.
        s.AddVerweise(beleg.RechnungVerweise, "RE");
        s.AddVerweise(beleg.StornoVerweise, "ST");
        s.AddVerweise(beleg.AuftragVerweise, "AU");
        s.AddVerweise(beleg.LieferscheinVerweise, "LI");
        s.AddVerweise(beleg.AngebotVerweise, "AN");
        s.AddVerweise(beleg.KorrekturVerweise, "RK");
        s.AddVerweise(beleg.MahnungVerweise, "MA");

        // Every spelling BetragSchreibweisen produces becomes its own entry. These four amounts
        // are added even when zero; open balance, credit and shipping only when positive.
        s.AddBetrag(BelegSuchFeld.Betrag, beleg.Brutto);
        s.AddBetrag(BelegSuchFeld.Netto, beleg.Netto);
        s.AddBetrag(BelegSuchFeld.Umsatzsteuer, beleg.Ust);
        s.AddBetrag(BelegSuchFeld.Bezahlt, beleg.GesamtBezahltBetrag);
        if (beleg.ZahlungseingangOffenerBetrag > 0m)
        {
            s.AddBetrag(BelegSuchFeld.Offen, beleg.ZahlungseingangOffenerBetrag);
        }
        if (beleg.ZahlungseingangGuthabenBetrag > 0m)
        {
            s.AddBetrag(BelegSuchFeld.Guthaben, beleg.ZahlungseingangGuthabenBetrag);
        }
        s.AddBetrag(BelegSuchFeld.Rabatt, beleg.Rabatt);
        if (beleg.Versandkosten > 0m)
        {
            s.AddBetrag(BelegSuchFeld.Versandkosten, beleg.Versandkosten);
        }
        // The reminder level is added whenever it has a value, including 0.
        if (beleg.Mahnstufe.HasValue)
        {
            s.Add(BelegSuchFeld.Mahnstufe, beleg.Mahnstufe.Value.ToString(Invariant));
        }

        s.AddDatum(BelegSuchFeld.Datum, beleg.Datum);
        s.AddDatum(BelegSuchFeld.Faelligkeit, beleg.Faelligkeitsdatum);
        s.AddDatum(BelegSuchFeld.ErstelltAm, beleg.AngelegtAm);
        // Start and end of the service period share one field, so both dates match a search on it.
        s.AddDatum(BelegSuchFeld.Leistungsdatum, beleg.LeistungsdatumVon);
        s.AddDatum(BelegSuchFeld.Leistungsdatum, beleg.LeistungsdatumBis);
        s.AddDatum(BelegSuchFeld.Lieferdatum, beleg.LieferDatum);
        s.AddDatum(BelegSuchFeld.Zahlungsdatum, beleg.ZahlungseingangDatum);
        s.AddDatum(BelegSuchFeld.GueltigBis, beleg.AngebotGueltigBis);
    }

    /// <summary>
    /// A blank first value counts as equal, which the callers use to skip empty display or
    /// duplicate texts.
    /// </summary>
    private static bool Gleich(string? a, string? b)
        => string.IsNullOrWhiteSpace(a)
            || string.Equals(SuchNormalisierung.Normalisiere(a), SuchNormalisierung.Normalisiere(b), System.StringComparison.Ordinal);

    private static string Verbinde(string trenner, params string?[] teile)
        => string.Join(trenner, teile.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()));

    // ---- Telefon -------------------------------------------------------------

    private static readonly string[] Landesvorwahlen = ["+49", "0049", "+43", "0043", "+41", "0041"];

    /// <summary>
    /// Die Nummer, wie sie im Inland gewählt wird — <c>015123456</c>, nicht
    /// <c>+4915123456</c>. Ohne Landesvorwahl gibt es <c>null</c>.
    /// </summary>
    public static string? TelefonNational(string? nummer)
    {
        // Blank input and numbers without one of the listed country prefixes both give null, which
        // callers treat as "no national form".
        if (string.IsNullOrWhiteSpace(nummer))
        {
            return null;
        }
        var n = nummer.Trim();
        // Only the first matching prefix is used, because every branch past the prefix check
        // returns.
        foreach (var vorwahl in Landesvorwahlen)
        {
            if (!n.StartsWith(vorwahl, System.StringComparison.Ordinal))
            {
                continue;
            }
            // For example, "+49 (0)151 23456" leaves "(0)151 23456" after the prefix, then "151
            // 23456" after the "(0)" step, and finally "0151 23456".
            var rest = n[vorwahl.Length..].TrimStart(' ', '-', '/');
            // „(0)" ist die in Deutschland übliche Andeutung der fallenden Null.
            if (rest.StartsWith("(0)", System.StringComparison.Ordinal))
            {
                rest = rest[3..].TrimStart(' ', '-', '/');
            }
            // Nach der Vorwahl folgt keine Ziffer: dann ist das keine nationale Nummer.
            if (rest.Length == 0 || !char.IsDigit(rest[0]))
            {
                return null;
            }
            return rest.StartsWith('0') ? rest : "0" + rest;
        }
        return null;
    }

    /// <summary>
    /// Matches a '&lt;' up to the next '&gt;'; each match is replaced by a space so words on either
    /// side do not merge.
    /// </summary>
    private static readonly Regex _htmlTag = new("<[^>]+>",
        RegexOptions.Compiled);

    /// <summary>HTML aus einem Fließtext: erst die Tags entfernen,
    /// dann die Entities auflösen.</summary>
    public static string OhneHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }
        // Ohne Auszeichnung und ohne Entities ist der Text schon der Text —
        // die beiden Suchläufe fallen dann weg, die Ersetzungen gingen leer aus.
        if (html.IndexOf('<') < 0 && html.IndexOf('&') < 0)
        {
            // This fast path returns the input unchanged and does not pass it through
            // SuchMarkierung.Einzeilig.
            return html;
        }
        // Tags are stripped before decoding; otherwise an escaped "&lt;b&gt;" would become a tag
        // and be removed as one.
        return SuchMarkierung.Einzeilig(WebUtility.HtmlDecode(_htmlTag.Replace(html, " ")));
    }

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Collects entries in call order and keeps the hash in step with them, so the same source read
    /// in the same order gives the same fingerprint, while any change in order or content changes
    /// it.
    /// </summary>
    private sealed class Sammler
    {
        public List<BelegSuchEintrag>? Liste { get; }
        /// <summary>
        /// Fixed starting value of the hash; each added entry is mixed in by XOR with a component
        /// followed by multiplication with a constant.
        /// </summary>
        public long Hash { get; private set; } = unchecked((long)1469598103934665603);

        public Sammler(bool mitListe) => Liste = mitListe ? new List<BelegSuchEintrag>(64) : null;

        public void Add(BelegSuchFeld feld, string? wert, int positionNr = 0, string? zusatz = null)
        {
            // Blank values change neither the list nor the hash.
            if (string.IsNullOrWhiteSpace(wert))
            {
                return;
            }
            Liste?.Add(new BelegSuchEintrag(feld, wert, positionNr, zusatz));
            // The multiplications are meant to wrap on overflow, which unchecked allows even in a
            // checked build.
            unchecked
            {
                var h = Hash;
                h = (h ^ (long)feld) * 1099511628211L;
                h = (h ^ positionNr) * 1099511628211L;
                h = (h ^ wert.Length) * 1099511628211L;
                h = (h ^ wert.GetHashCode()) * 1099511628211L;
                // The tag is mixed in only when present, so a null tag and the absence of one hash
                // alike.
                if (zusatz is not null)
                {
                    h = (h ^ zusatz.GetHashCode()) * 1099511628211L;
                }
                Hash = h;
            }
        }

        public void AddVerschieden(BelegSuchFeld feld, params string?[] werte)
        {
            var gesehen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var w in werte)
            {
                // The null check comes first, so null results from TelefonNational are skipped
                // before normalization.
                if (!string.IsNullOrWhiteSpace(w) && gesehen.Add(SuchNormalisierung.Normalisiere(w)!))
                {
                    Add(feld, w);
                }
            }
        }

        public void AddVerweise(IReadOnlyList<VerknuepfterBelegVerweis>? verweise, string kuerzel)
        {
            if (verweise is null)
            {
                return;
            }
            foreach (var v in verweise.Where(v => v is not null))
            {
                Add(BelegSuchFeld.VerknuepfterBeleg, v.NrText, zusatz: kuerzel);
            }
        }

        public void AddBetrag(BelegSuchFeld feld, decimal wert)
        {
            foreach (var s in RechnungSucheMatcher.BetragSchreibweisen(wert))
            {
                Add(feld, s);
            }
        }

        public void AddDatum(BelegSuchFeld feld, System.DateTime? wert)
        {
            // Dates in or before 1900, including the DateTime default, are skipped; the rest are
            // written as day.month.year with leading zeros.
            if (wert is { } d && d.Year > 1900)
            {
                Add(feld, d.ToString("dd.MM.yyyy", Invariant));
            }
        }
    }
}
