/*
 * Compares two editor states and turns each difference into an EditorAenderung. Each entry carries
 * an area, a field, an old and a new value, and a readable sentence built through EditorTexte.
 * Unterschiede emits entries in a fixed order: customer, header fields, removed positions, added
 * positions, moved positions, then changed position fields. Positions are matched across the two
 * states by key or, without a key, by number. Moves are the common positions outside a longest
 * increasing subsequence of their new indices. Wirkung and Zusammenfassung turn the brutto totals
 * and the change list into one short summary line.
 */
using System.Globalization;
using BribeRio.SharedModels.Steuerung;

namespace BribeRio.SharedModels.Beleg.KiEditor;

public static class EditorVergleich
{
    /// <summary>
    /// Reference value that KundeBezug returns for a customer that is not yet created or has no
    /// positive id.
    /// </summary>
    public const string KundeNeu = "neu";

    /// <summary>
    /// Both states must be non-null, and texte falls back to the German texts. The result is an
    /// empty list when nothing differs.
    /// </summary>
    public static IReadOnlyList<EditorAenderung> Unterschiede(
        EditorZustand vorher, EditorZustand nachher, EditorTexte? texte = null)
    {
        ArgumentNullException.ThrowIfNull(vorher);
        ArgumentNullException.ThrowIfNull(nachher);
        texte ??= EditorTexte.Deutsch;
        var aenderungen = new List<EditorAenderung>();

        // ---- Kunde --------------------------------------------------
        if (KundeKennung(vorher.Kunde) != KundeKennung(nachher.Kunde))
        {
            // Change is decided by KundeKennung, so a renamed customer with the same id yields no
            // entry, while two not-yet-created customers differ when their names differ; Alt/Neu
            // carry the reference form and the sentence carries the names.
            aenderungen.Add(new EditorAenderung
            {
                Bereich = "kunde",
                Feld    = "kunde",
                Alt     = KundeBezug(vorher.Kunde),
                Neu     = KundeBezug(nachher.Kunde),
                Text    = texte.Satz("Satz.Feld", texte.FeldName("kunde"),
                              vorher.Kunde?.Name ?? texte.Leer,
                              nachher.Kunde?.Name ?? texte.Leer),
            });
        }

        // ---- Kopf ---------------------------------------------------
        foreach (var feld in EditorKopfFeld.Alle)
        {
            var alt  = KopfWert(vorher.Kopf, feld);
            var neu  = KopfWert(nachher.Kopf, feld);
            // Raw header values are compared ordinally before any formatting, so display
            // formatting can neither hide nor create a change.
            if (string.Equals(alt, neu, StringComparison.Ordinal)) continue;

            var anzeigeAlt = KopfAnzeige(feld, alt, texte);
            var anzeigeNeu = KopfAnzeige(feld, neu, texte);
            aenderungen.Add(new EditorAenderung
            {
                Bereich = "kopf",
                Feld    = feld,
                Alt     = alt,
                Neu     = neu,
                Text    = texte.Satz("Satz.Feld", texte.FeldName(feld), anzeigeAlt, anzeigeNeu),
            });
        }

        // ---- Positionen ---------------------------------------------
        var vorherP   = vorher.Positionen.ToList();
        var nachherP  = nachher.Positionen.ToList();
        // Duplicate identifiers within one state make ToDictionary throw an ArgumentException, so
        // keys, and the numbers of keyless positions, must be unique per state. A keyless position
        // whose number changes counts as removed and re-added, not as moved.
        var kennungenV = vorherP.Select(Kennung).ToList();
        var kennungenN = nachherP.Select(Kennung).ToList();
        var dictV = kennungenV.Zip(vorherP).ToDictionary(x => x.First, x => x.Second, StringComparer.Ordinal);
        var dictN = kennungenN.Zip(nachherP).ToDictionary(x => x.First, x => x.Second, StringComparer.Ordinal);

        // Entfernte Positionen
        foreach (var (p, k) in vorherP.Zip(kennungenV))
        {
            // Removed positions are reported in their old order, added ones below in their new
            // order.
            if (!dictN.ContainsKey(k))
            {
                aenderungen.Add(new EditorAenderung
                {
                    Bereich    = "position_entfernt",
                    Position   = p.Nr,
                    Schluessel = p.Schluessel,
                    Alt        = p.Bezeichnung,
                    Text       = texte.Satz("Satz.PositionEntfernt", p.Nr,
                                     texte.Zitat(p.Bezeichnung, 60)),
                });
            }
        }

        // Neue Positionen
        var modus  = nachher.Kopf.PreisModus ?? "netto";
        foreach (var (p, k) in nachherP.Zip(kennungenN))
        {
            if (!dictV.ContainsKey(k))
            {
                // The shown price follows the new header's price mode; anything other than exactly
                // "brutto", including a missing mode, means netto.
                var betrag = modus == "brutto" ? p.PreisBrutto : p.PreisNetto;
                aenderungen.Add(new EditorAenderung
                {
                    Bereich    = "position_neu",
                    Position   = p.Nr,
                    Schluessel = p.Schluessel,
                    Neu        = p.Bezeichnung,
                    Text       = texte.Satz("Satz.PositionNeu", p.Nr,
                                     texte.Menge(p.Menge), texte.Zitat(p.Bezeichnung, 60),
                                     texte.Betrag(betrag, nachher.Summen.Waehrung)),
                });
            }
        }

        // Umstellung: wer den Schlüssel behält, aber die Reihenfolge ändert
        var gemeinsam     = kennungenV.Where(dictN.ContainsKey).ToList();
        // Keys of kennungenN are already unique here, because dictN was built from the same list.
        var indexNachher  = kennungenN.Select((s, i) => (s, i))
            .ToDictionary(x => x.s, x => x.i, StringComparer.Ordinal);
        // folge holds, in old order, the new index of each position present in both states.
        // Example: old order A,B,C with new indices 2,0,1 gives folge [2,0,1]. Its longest
        // increasing run keeps B and C, so only A is reported as moved.
        var folge         = gemeinsam.Select(s => indexNachher[s]).ToList();
        // bleiben holds indices into gemeinsam, not values of folge. Keeping the longest
        // increasing run keeps the number of reported moves as small as possible.
        var bleiben       = LaengsteSteigendeFolge(folge);

        for (int i = 0; i < gemeinsam.Count; i++)
        {
            if (bleiben.Contains(i)) continue;
            var k  = gemeinsam[i];
            // Alt and Neu are the position numbers in the two states, written in the culture of
            // texte.
            var alt = dictV[k].Nr;
            var neu = dictN[k].Nr;
            aenderungen.Add(new EditorAenderung
            {
                Bereich    = "position_verschoben",
                Position   = dictN[k].Nr,
                Schluessel = dictN[k].Schluessel,
                Alt        = alt.ToString(texte.Kultur),
                Neu        = neu.ToString(texte.Kultur),
                Text       = texte.Satz("Satz.PositionVerschoben", alt, neu,
                                 texte.Zitat(dictN[k].Bezeichnung, 60)),
            });
        }

        // Geänderte Positionen (pro Feld eine Zeile)
        foreach (var (vorherPos, k) in nachherP.Zip(kennungenN))
        {
            // The loop walks the new list, so changed fields appear in new order. Unmatched
            // positions were already reported as new and are skipped.
            if (!dictV.TryGetValue(k, out var alt)) continue;
            var neu = vorherPos;

            bool nettoGeaendert  = alt.PreisNetto  != neu.PreisNetto;
            bool bruttoGeaendert = alt.PreisBrutto != neu.PreisBrutto;

            // PositionsFelder fixes both which fields are compared and the order of their entries.
            foreach (var feld in PositionsFelder)
            {
                var w1 = PositionsWert(alt, feld);
                var w2 = PositionsWert(neu, feld);
                if (string.Equals(w1, w2, StringComparison.Ordinal)) continue;

                bool brutto = feld == "preis_brutto";
                // A price change that only follows from the other price is suppressed: in netto
                // mode a brutto change is skipped when netto also changed, and in brutto mode the
                // reverse. Example: netto 100→120 and brutto 119→142.80 in netto mode give a
                // single preis_netto entry.
                bool eingebettet = (brutto && nettoGeaendert && modus != "brutto")
                                 || (feld == "preis_netto" && bruttoGeaendert && modus == "brutto");
                if (eingebettet) continue;

                aenderungen.Add(new EditorAenderung
                {
                    Bereich    = "position",
                    Feld       = feld,
                    Position   = neu.Nr,
                    Schluessel = neu.Schluessel,
                    Alt        = w1,
                    Neu        = w2,
                    Text       = texte.Satz("Satz.Position",
                                     neu.Nr, texte.FeldName(feld),
                                     PositionsAnzeige(feld, w1, nachher.Summen.Waehrung, texte),
                                     PositionsAnzeige(feld, w2, nachher.Summen.Waehrung, texte)),
                });
            }
        }
        return aenderungen;
    }

    // ---- Wirkung --------------------------------------------------

    public static string Wirkung(string belegart, decimal bruttoVorher, decimal bruttoNachher,
                                 string waehrung = "EUR", EditorTexte? texte = null)
    {
        texte ??= EditorTexte.Deutsch;
        var wort   = texte.BetragsWort(belegart);
        // The difference is rounded to cents away from zero before the sentence is chosen.
        // Example: 119.00 to 100.005 gives −18.995, rounded to −19.00, which picks
        // Wirkung.Reduziert with 19.00. A difference below half a cent counts as unchanged.
        var diff   = Math.Round(bruttoNachher - bruttoVorher, 2, MidpointRounding.AwayFromZero);

        if (diff < 0)
            return texte.Satz("Wirkung.Reduziert", wort, texte.Betrag(-diff, waehrung));
        if (diff > 0)
            return texte.Satz("Wirkung.Erhoeht", wort, texte.Betrag(diff, waehrung));
        // When unchanged, the sentence shows the new total instead of a zero difference.
        return texte.Satz("Wirkung.Gleich", wort, texte.Betrag(bruttoNachher, waehrung));
    }

    /// Kurzfassung: die ersten zwei Änderungen und die Wirkung.
    public static string Zusammenfassung(IReadOnlyList<EditorAenderung> aenderungen, string wirkung,
                                         int hoechstAenderungen = 2)
    {
        // Example with five changes and the default limit of two: the first two texts, then "+3",
        // then wirkung, all joined by " · ". An empty or whitespace wirkung is left out.
        var teile = aenderungen.Take(hoechstAenderungen).Select(a => a.Text).ToList();
        if (aenderungen.Count > hoechstAenderungen)
            teile.Add("+" + (aenderungen.Count - hoechstAenderungen));
        if (!string.IsNullOrWhiteSpace(wirkung))
            teile.Add(wirkung);
        return string.Join(" · ", teile);
    }

    // ---- Einzelwerte ----------------------------------------------

    public static string? KopfWert(EditorKopf kopf, string feld) => feld switch
    {
        "belegdatum"          => kopf.Belegdatum,
        "leistung_von"        => kopf.LeistungVon,
        "leistung_bis"        => kopf.LeistungBis,
        "lieferdatum"         => kopf.Lieferdatum,
        "zahlungsziel_tage"   => kopf.ZahlungszielTage?.ToString(CultureInfo.InvariantCulture),
        "faellig_am"          => kopf.FaelligAm,
        "skonto_prozent"      => EditorStand.Zahl(kopf.SkontoProzent),
        "skonto_tage"         => kopf.SkontoTage?.ToString(CultureInfo.InvariantCulture),
        "gesamtrabatt_prozent"=> EditorStand.Zahl(kopf.GesamtrabattProzent),
        "versandkosten"       => EditorStand.Zahl(kopf.Versandkosten),
        "bestellnummer"       => kopf.Bestellnummer,
        "projekt"             => kopf.Projekt,
        "bemerkung"           => kopf.Bemerkung,
        "kopftext"            => kopf.Kopftext,
        "schlusstext"         => kopf.Schlusstext,
        "sprache"             => kopf.Sprache,
        "preismodus"          => kopf.PreisModus,
        _ => null,
    };

    /// <summary>
    /// Numeric fields go through EditorStand.Zahl so both states give comparable strings. An
    /// unknown field name yields null on both sides, so it never produces an entry; KopfWert
    /// behaves the same way.
    /// </summary>
    public static string? PositionsWert(EditorPosition p, string feld) => feld switch
    {
        "menge"           => EditorStand.Zahl(p.Menge),
        "einheit"         => p.Einheit,
        "preis_netto"     => EditorStand.Zahl(p.PreisNetto),
        "preis_brutto"    => EditorStand.Zahl(p.PreisBrutto),
        "rabatt_prozent"  => EditorStand.Zahl(p.RabattProzent),
        "ust_prozent"     => EditorStand.Zahl(p.UstProzent),
        "bezeichnung"     => p.Bezeichnung,
        "beschreibung"    => p.Beschreibung,
        "artikelnr"       => p.ArtikelNr,
        "hersteller"      => p.Hersteller,
        "zustand"         => p.Zustand,
        "seriennummer"    => p.Seriennummer,
        _ => null,
    };

    /// <summary>
    /// Checks run in this order, so a field in several EditorKopfFeld sets takes the first matching
    /// format. Amounts use the fixed currency EUR, integers a Satz.Tage sentence, the price mode a
    /// Modus.* text key, and anything else Zitat with a limit of 60.
    /// </summary>
    private static string KopfAnzeige(string feld, string? wert, EditorTexte texte)
    {
        if (string.IsNullOrEmpty(wert))
            return texte.Leer;
        if (EditorKopfFeld.Datumsfelder.Contains(feld))
            return texte.Datum(wert);
        if (EditorKopfFeld.Prozentfelder.Contains(feld))
            return texte.Prozent(Dezimal(wert));
        if (EditorKopfFeld.Betragsfelder.Contains(feld))
            return texte.Betrag(Dezimal(wert), "EUR");
        if (EditorKopfFeld.Ganzzahlfelder.Contains(feld))
            return texte.Satz("Satz.Tage", wert);
        if (feld == "preismodus")
            return texte.Text("Modus." + wert);
        return texte.Zitat(wert, 60);
    }

    /// <summary>
    /// Unlike header amounts, position prices use the currency from the new state's totals.
    /// </summary>
    private static string PositionsAnzeige(string feld, string? wert, string waehrung, EditorTexte texte)
    {
        if (string.IsNullOrEmpty(wert))
            return texte.Leer;
        switch (feld)
        {
            case "preis_netto":
            case "preis_brutto":
                return texte.Betrag(Dezimal(wert), waehrung);
            case "rabatt_prozent":
            case "ust_prozent":
                return texte.Prozent(Dezimal(wert));
            case "menge":
                return texte.Menge(Dezimal(wert));
            default:
                return texte.Zitat(wert, 60);
        }
    }

    /// <summary>
    /// Parses with invariant culture, and text that does not parse becomes 0, so it is shown as a
    /// zero amount, percentage or quantity.
    /// </summary>
    private static decimal Dezimal(string wert)
        => decimal.TryParse(wert, System.Globalization.NumberStyles.Number,
                CultureInfo.InvariantCulture, out var d)
            ? d : 0m;

    /// <summary>
    /// Example: id 42 gives "K-42"; a not-yet-created customer or an id of 0 or less gives
    /// KundeNeu; no customer gives null.
    /// </summary>
    public static string? KundeBezug(EditorKunde? k)
        => k is null ? null
         : k.NochNichtAngelegt || k.KundeId <= 0 ? KundeNeu
         : "K-" + k.KundeId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Used only for change detection. Not-yet-created customers are told apart by name, existing
    /// ones by id alone, and a missing customer by the empty string.
    /// </summary>
    private static string KundeKennung(EditorKunde? k)
        => k is null ? ""
         : k.NochNichtAngelegt ? "neu:" + k.Name
         : k.KundeId.ToString(CultureInfo.InvariantCulture);

    /// Position über ihren Schlüssel, sonst über ihre Nummer.
    private static string Kennung(EditorPosition p)
        => !string.IsNullOrEmpty(p.Schluessel)
            ? p.Schluessel!
            : "#" + p.Nr.ToString(CultureInfo.InvariantCulture);

    /// Längste wachsende Teilfolge (O(n²), Positionszahlen sind klein).
    private static HashSet<int> LaengsteSteigendeFolge(IReadOnlyList<int> folge)
    {
        // laenge[i] is the length of the longest strictly increasing run ending at i, and
        // vorgaenger[i] is the index before i in that run. An empty input leaves beste at −1 and
        // returns an empty set.
        int n = folge.Count;
        var laenge = new int[n];
        var vorgaenger = new int[n];
        int beste = -1;

        for (int i = 0; i < n; i++)
        {
            laenge[i] = 1;
            vorgaenger[i] = -1;
            for (int j = 0; j < i; j++)
            {
                if (folge[j] < folge[i] && laenge[j] + 1 > laenge[i])
                {
                    laenge[i] = laenge[j] + 1;
                    vorgaenger[i] = j;
                }
            }
            // Ties keep the earliest index that reaches the maximum length.
            if (beste < 0 || laenge[i] > laenge[beste])
                beste = i;
        }

        var behalten = new HashSet<int>();
        // Walks back from beste along vorgaenger to collect the indices of one longest run.
        for (int i = beste; i >= 0; i = vorgaenger[i])
            behalten.Add(i);
        return behalten;
    }

    private static readonly string[] PositionsFelder =
    {
        "bezeichnung", "artikelnr", "menge", "einheit",
        "preis_netto", "preis_brutto", "rabatt_prozent", "ust_prozent",
        "beschreibung", "hersteller", "zustand", "seriennummer",
    };
}
