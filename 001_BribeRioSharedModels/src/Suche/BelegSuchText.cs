/*
 * Builds and parses a single search string for a document. Index entries are sorted into sections,
 * and each section is written as a marker character followed by its values joined with Trenner;
 * Zerlege splits such a string back into sections. Abschnitt and NummernAbschnitt pick a text
 * section and a numeric section for each entry, and a linked document listed in the source's
 * VorgangHinterRechnung is moved into the linked-invoice sections. Werte feeds both choices with
 * normalized values, Baue writes them in Reihenfolge order, and Durchsucht uses the same section
 * choice to decide whether a view may search an entry.
 */
using System.Runtime.CompilerServices;
using BribeRio.SharedModels.EnumExtensions;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Suche;

public static partial class BelegSuchText
{
    /// <summary>
    /// Joins the values inside one section, and Zerlege splits on it, so a value keeps its shape
    /// only if it does not contain this character.
    /// </summary>
    public const char Trenner = '\uFDEF';

    /// <summary>
    /// ErsteMarke and LetzteMarke bound the characters Zerlege treats as section markers. Baue
    /// writes each section as (char)value, so a BelegSuchAbschnitt value must lie in this range for
    /// its section to be found again.
    /// </summary>
    public const char ErsteMarke = '\uFDD0';

    public const char LetzteMarke = '\uFDDE';

    /// <summary>
    /// Case-insensitive lookup over RechnungsbelegTypen, filled in the static constructor. Static
    /// property initializers run before the constructor body, so the list already exists when the
    /// set is built.
    /// </summary>
    private static readonly HashSet<string> Rechnungsbelege;

    /// <summary>
    /// All section values in ascending numeric order; Baue writes its markers in this order.
    /// </summary>
    public static IReadOnlyList<BelegSuchAbschnitt> Reihenfolge { get; } = System.Enum.GetValues<BelegSuchAbschnitt>().OrderBy((BelegSuchAbschnitt a) => (int)a).ToArray();

    /// <summary>
    /// Only the exact, case-sensitive codes RE, ST and RK count; null or any other code gives
    /// false.
    /// </summary>
    public static bool IstRechnungsVerweis(string? kuerzel)
    {
        return kuerzel == "RE" || kuerzel == "ST" || kuerzel == "RK";
    }

    /// <summary>
    /// Each of the eight invoice kinds contributes its description text and its enum name, so a
    /// stored type can match either spelling. The ordinal Distinct drops a description that equals
    /// its name.
    /// </summary>
    public static IReadOnlyList<string> RechnungsbelegTypen { get; } =
    [
        .. new[]
        {
            DokumentArt.Rechnung,
            DokumentArt.ProformaRechnung,
            DokumentArt.Abschlagsrechnung,
            DokumentArt.Schlussrechnung,
            DokumentArt.Rechnungskorrektur,
            DokumentArt.Stornorechnung,
            DokumentArt.Gutschrift,
            DokumentArt.WiederkehrendeRechnung,
        }.SelectMany((DokumentArt a) => new[] { a.GetDescription(), a.ToString() }).Distinct(StringComparer.Ordinal)
    ];

    static BelegSuchText()
    {
        Rechnungsbelege = new HashSet<string>(RechnungsbelegTypen, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims before the lookup, so " rechnung " matches the enum name Rechnung regardless of case;
    /// null gives false.
    /// </summary>
    public static bool IstRechnungsbeleg(string? dokumentTyp)
    {
        return dokumentTyp != null && Rechnungsbelege.Contains(dokumentTyp.Trim());
    }

    /// <summary>
    /// A linked document counts as an invoice when its (Wert, Zusatz) pair is listed in
    /// VorgangHinterRechnung. A null Zusatz is looked up as empty.
    /// </summary>
    private static bool HinterRechnung(BelegSuchEintrag eintrag, BelegSuchQuelle quelle)
    {
        if (eintrag.Feld == BelegSuchFeld.VerknuepfterBeleg)
        {
            IReadOnlySet<(string, string)>? vorgangHinterRechnung = quelle.VorgangHinterRechnung;
            // An absent or empty set skips the lookup and leaves the entry in its ordinary
            // section.
            if (vorgangHinterRechnung != null && vorgangHinterRechnung.Count > 0)
            {
                return vorgangHinterRechnung.Contains((eintrag.Wert, eintrag.Zusatz ?? string.Empty));
            }
        }
        return false;
    }

    /// <summary>
    /// A linked document found behind an invoice goes to VerknuepfteRechnungen even when its Zusatz
    /// is not RE, ST or RK. Every other entry is placed by its field, and amounts go to Bestellung
    /// when the document type is Bestellung.
    /// </summary>
    public static BelegSuchAbschnitt? Abschnitt(BelegSuchEintrag eintrag, BelegSuchQuelle quelle)
    {
        ArgumentNullException.ThrowIfNull(quelle, "quelle");
        if (!HinterRechnung(eintrag, quelle))
        {
            return Abschnitt(eintrag.Feld, IstBestellung(quelle.Beleg.DokumentTyp), eintrag.Zusatz);
        }
        return BelegSuchAbschnitt.VerknuepfteRechnungen;
    }

    /// <summary>
    /// Applies the same override for the numeric section. Other entries use the field-only rule,
    /// which ignores the document type.
    /// </summary>
    public static BelegSuchAbschnitt? NummernAbschnitt(BelegSuchEintrag eintrag, BelegSuchQuelle quelle)
    {
        ArgumentNullException.ThrowIfNull(quelle, "quelle");
        if (!HinterRechnung(eintrag, quelle))
        {
            return NummernAbschnitt(eintrag.Feld, eintrag.Zusatz);
        }
        return BelegSuchAbschnitt.VerknuepfteRechnungenNummern;
    }

    /// <summary>
    /// Trims and compares case-insensitively, so "bestellung " counts; null gives false.
    /// </summary>
    public static bool IstBestellung(string? dokumentTyp)
    {
        return string.Equals(dokumentTyp?.Trim(), "Bestellung", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for fields that get no text section, namely the Bezahlt, Offen, Guthaben and
    /// Versanddienst cases; such values stay out of the text sections and Durchsucht rejects them.
    /// Fields below 22 go through the lower switch, fields 22 through 37 all go to Kunde, and
    /// fields above 37 go through the upper switch.
    /// </summary>
    public static BelegSuchAbschnitt? Abschnitt(BelegSuchFeld feld, bool bestellung, string? zusatz)
    {
        if ((int)feld >= 22)
        {
            if ((int)feld <= 37)
            {
                return BelegSuchAbschnitt.Kunde;
            }
            switch (feld)
            {
            case BelegSuchFeld.PosArtikelNummer:
            case BelegSuchFeld.PosBezeichnung:
                return BelegSuchAbschnitt.Artikel;
            case BelegSuchFeld.Bemerkung:
            case BelegSuchFeld.Einleitungstext:
            case BelegSuchFeld.Schlusstext:
                return BelegSuchAbschnitt.Texte;
            case BelegSuchFeld.Betrag:
            case BelegSuchFeld.Netto:
            case BelegSuchFeld.Umsatzsteuer:
            case BelegSuchFeld.Rabatt:
            case BelegSuchFeld.Versandkosten:
                // The same amount fields land in Bestellung or Rechnung, depending only on the
                // bestellung flag.
                return bestellung ? BelegSuchAbschnitt.Bestellung : BelegSuchAbschnitt.Rechnung;
            case BelegSuchFeld.Zahlungsdatum:
                return BelegSuchAbschnitt.Zahlung;
            case BelegSuchFeld.VerknuepfterBeleg:
                return IstRechnungsVerweis(zusatz) ? BelegSuchAbschnitt.VerknuepfteRechnungen : BelegSuchAbschnitt.Rechnung;
            case BelegSuchFeld.Bezahlt:
            case BelegSuchFeld.Offen:
            case BelegSuchFeld.Guthaben:
            case BelegSuchFeld.Versanddienst:
                return null;
            default:
                return BelegSuchAbschnitt.Uebrige;
            }
        }
        switch (feld)
        {
        case BelegSuchFeld.Nummer:
        case BelegSuchFeld.NummerGedruckt:
            return BelegSuchAbschnitt.Vorgang;
        case BelegSuchFeld.Belegart:
            return BelegSuchAbschnitt.Belegart;
        case BelegSuchFeld.Status:
            return BelegSuchAbschnitt.Status;
        default:
            return BelegSuchAbschnitt.Uebrige;
        }
    }

    /// <summary>
    /// Only fields accepted by BelegSuchFeldInfo.IstNummer get a numeric section, and Werte stores
    /// the compacted form there. A linked document without code RE, ST or RK falls into
    /// BestellungNummern.
    /// </summary>
    public static BelegSuchAbschnitt? NummernAbschnitt(BelegSuchFeld feld, string? zusatz)
    {
        if (!BelegSuchFeldInfo.IstNummer(feld))
        {
            return null;
        }
        return feld switch
        {
            BelegSuchFeld.Nummer => BelegSuchAbschnitt.VorgangNummern,
            BelegSuchFeld.NummerGedruckt => BelegSuchAbschnitt.VorgangNummern,
            BelegSuchFeld.PosArtikelNummer => BelegSuchAbschnitt.ArtikelNummern,
            BelegSuchFeld.KundenNummer => BelegSuchAbschnitt.KundeNummern,
            BelegSuchFeld.KundeTelefon => BelegSuchAbschnitt.KundeNummern,
            BelegSuchFeld.KundeUstId => BelegSuchAbschnitt.KundeNummern,
            BelegSuchFeld.KundeSteuernummer => BelegSuchAbschnitt.KundeNummern,
            BelegSuchFeld.KundeInterneNummer => BelegSuchAbschnitt.KundeNummern,
            BelegSuchFeld.VerknuepfterBeleg => IstRechnungsVerweis(zusatz) ? BelegSuchAbschnitt.VerknuepfteRechnungenNummern : BelegSuchAbschnitt.BestellungNummern,
            _ => BelegSuchAbschnitt.UebrigeNummern,
        };
    }

    /// <summary>
    /// Belegart and Status are searchable in every view. Any other entry needs a non-null text
    /// section that sicht does not block; its numeric section is never consulted.
    /// </summary>
    public static bool Durchsucht(BelegSuchEintrag eintrag, BelegSuchQuelle quelle, BelegSuchSicht sicht)
    {
        ArgumentNullException.ThrowIfNull(quelle, "quelle");
        ArgumentNullException.ThrowIfNull(sicht, "sicht");
        if (eintrag.Feld == BelegSuchFeld.Belegart || eintrag.Feld == BelegSuchFeld.Status)
        {
            return true;
        }
        BelegSuchAbschnitt? abschnitt = Abschnitt(eintrag, quelle);
        if (abschnitt.HasValue)
        {
            BelegSuchAbschnitt gefunden = abschnitt.GetValueOrDefault();
            return !sicht.Gesperrt(gefunden);
        }
        return false;
    }

    /// <summary>
    /// Every section in Reihenfolge writes its marker even when it has no values, so Zerlege
    /// returns a key for each. For example, section A with "x" and "y" and an empty section B give
    /// markerA, x, Trenner, y, markerB.
    /// </summary>
    public static string Baue(BelegSuchQuelle quelle)
    {
        ArgumentNullException.ThrowIfNull(quelle, "quelle");
        IReadOnlyDictionary<BelegSuchAbschnitt, List<string>> werte = Werte(quelle);

        var sb = new System.Text.StringBuilder(256);
        foreach (BelegSuchAbschnitt item in Reihenfolge)
        {
            sb.Append((char)item);
            if (werte.TryGetValue(item, out var list))
            {
                sb.AppendJoin(Trenner, list);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Filters entries through ImSuchtext for this document while building the index. Each entry is
    /// normalized once: its text section receives the normalized value and its numeric section the
    /// compacted one, so one entry can appear in two lists. Lists keep index order and keep
    /// duplicates.
    /// </summary>
    public static IReadOnlyDictionary<BelegSuchAbschnitt, List<string>> Werte(BelegSuchQuelle quelle)
    {
        ArgumentNullException.ThrowIfNull(quelle, "quelle");
        Dokument beleg = quelle.Beleg;
        BelegSuchIndex belegSuchIndex = BelegSuchIndex.Baue(quelle, (BelegSuchEintrag e) => ImSuchtext(e, beleg));
        Dictionary<BelegSuchAbschnitt, List<string>> werte = [];
        foreach (BelegSuchEintrag eintrag in belegSuchIndex.Eintraege)
        {
            string norm = SuchNormalisierung.Normalisiere(eintrag.Wert);
            BelegSuchAbschnitt? abschnitt = Abschnitt(eintrag, quelle);
            if (abschnitt.HasValue)
            {
                BelegSuchAbschnitt textAbschnitt = abschnitt.GetValueOrDefault();
                Liste(werte, textAbschnitt).Add(norm);
            }
            abschnitt = NummernAbschnitt(eintrag, quelle);
            if (abschnitt.HasValue)
            {
                BelegSuchAbschnitt nummernAbschnitt = abschnitt.GetValueOrDefault();
                Liste(werte, nummernAbschnitt).Add(SuchNormalisierung.Kompakt(norm));
            }
        }
        return werte;
    }

    /// <summary>
    /// Gets or creates the list: an empty list is added the first time a section is seen.
    /// </summary>
    private static List<string> Liste(Dictionary<BelegSuchAbschnitt, List<string>> werte, BelegSuchAbschnitt abschnitt)
    {
        if (!werte.TryGetValue(abschnitt, out var value))
        {
            werte[abschnitt] = value = [];
        }
        return value;
    }

    /// <summary>
    /// Reverses Baue. Any character between ErsteMarke and LetzteMarke starts a new section, and
    /// the text up to the next marker is split on Trenner. Null or empty input gives an empty
    /// dictionary.
    /// </summary>
    public static IReadOnlyDictionary<BelegSuchAbschnitt, IReadOnlyList<string>> Zerlege(string suchtext)
    {
        Dictionary<BelegSuchAbschnitt, IReadOnlyList<string>> teile = [];
        if (string.IsNullOrEmpty(suchtext))
        {
            return teile;
        }
        // start stays -1 until the first marker, so any text before it is dropped and the
        // placeholder key is never stored.
        int start = -1;
        BelegSuchAbschnitt key = (BelegSuchAbschnitt)0;
        // Loops one position past the end so that the last section is flushed when i equals the
        // length.
        for (int i = 0; i <= suchtext.Length; i++)
        {
            bool amEnde = i == suchtext.Length;
            if (amEnde || (suchtext[i] >= ErsteMarke && suchtext[i] <= LetzteMarke))
            {
                if (start >= 0)
                {
                    // An empty section splits into one empty string rather than an empty array. A
                    // marker seen twice overwrites the earlier section.
                    teile[key] = suchtext.Substring(start, i - start).Split(Trenner);
                }
                if (amEnde)
                {
                    break;
                }
                key = (BelegSuchAbschnitt)suchtext[i];
                start = i + 1;
            }
        }
        return teile;
    }
}
