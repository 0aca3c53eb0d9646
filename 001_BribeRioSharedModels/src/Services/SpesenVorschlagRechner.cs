using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Ableitung des Spesen-Vorschlags aus den Projekt-Positionen: Für die Auswertung zählen ausschließlich
/// Positionen, deren Bezeichnung "Arbeitszeit", "Fahrtzeit" oder "Fahrzeit" enthält, gruppiert nach
/// Datumstrenner (Bezeichnung = Datum, mit/ohne "_"/Leerzeichen) pro Tag und dort nach Mitarbeiter: der Tag mit den
/// meisten summierten Stunden eines einzelnen Mitarbeiters ist das Ergebnis. Erreicht der Wert
/// <see cref="SpesenSchwelleStunden"/> (8 h), wird ein Spesen-Vorschlag angeboten. Kein Seiteneffekt, keine
/// Persistenz.
/// </summary>
public static class SpesenVorschlagRechner
{
    /// <summary>Schwelle in Stunden, ab der ein Spesen-Vorschlag angeboten wird.</summary>
    public const decimal SpesenSchwelleStunden = 8m;

    /// <summary>
    /// The whole trimmed text must be the date, with only "_" or whitespace around it. A line with
    /// a date plus other words is not a separator. The day and month fields are not range-checked.
    /// </summary>
    private static readonly Regex DatumsTrennerRegex = new(@"^[_\s]*\d{1,2}\.\d{1,2}\.\d{2,4}[_\s]*$", RegexOptions.Compiled);
    /// <summary>
    /// Case-insensitive substring match, so the token counts anywhere in the text, even inside a
    /// longer word.
    /// </summary>
    private static readonly Regex ZeitTokenRegex = new(@"Arbeitszeit|Fahrtzeit|Fahrzeit", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Erkennt Rohzeit-Positionen, die in die Tagesstunden-Ableitung einfließen: Dienstleistung und Bezeichnung enthält
    /// "Arbeitszeit", "Fahrtzeit" oder "Fahrzeit" (case-insensitiv).
    /// </summary>
    public static bool IstArbeitsOderFahrzeit(Produkt p)
    {
        if (p is null || !p.IstDienstleistung)
        {
            return false;
        }

        var bez = (p.Bezeichnung ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(bez))
        {
            return false;
        }

        return ZeitTokenRegex.IsMatch(bez);
    }

    /// <summary>Erkennt Spesen-Positionen (Bezeichnung enthält "Spesen"), auch als Schmälerungsposition.</summary>
    public static bool IstSpesenPosition(Produkt p)
    {
        if (p is null)
        {
            return false;
        }

        // The match is a substring, so any designation containing "spesen" in any case counts as
        // an expense line.
        return (p.Bezeichnung ?? string.Empty).Trim().IndexOf("Spesen", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Erkennt einen Datumstrenner-Zeilenkopf: volle Zeile besteht aus fuehrendem/abschliessendem "_", Leerzeichen und
    /// Datum "dd.mm.yyyy" (oder "d.m.yyyy").
    /// </summary>
    public static bool IstDatumsTrenner(Produkt p)
    {
        if (p is null)
        {
            return false;
        }

        var bez = (p.Bezeichnung ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(bez))
        {
            return false;
        }

        return DatumsTrennerRegex.IsMatch(bez);
    }

    /// <summary>True, wenn mindestens eine Position als Spesen-Position (siehe <see cref="IstSpesenPosition"/>) erkannt wird.</summary>
    public static bool EnthaeltSpesenPosition(IEnumerable<Produkt>? positionen)
    {
        if (positionen is null)
        {
            return false;
        }

        foreach (var p in positionen)
        {
            if (IstSpesenPosition(p))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Mitarbeiter-Fingerabdruck einer Rohzeit-Position: Bezeichnung ohne das Zeit-Token,
    /// auf Buchstaben/Ziffern reduziert und kleingeschrieben. Beispiel: "Arbeitszeit Realisierung" →
    /// "realisierung".
    /// </summary>
    internal static string MitarbeiterSchluessel(string? bezeichnung)
    {
        // The token is replaced with a space before filtering, so the letters on either side are
        // still joined together in the key.
        var ohneTokens = ZeitTokenRegex.Replace(bezeichnung ?? string.Empty, " ");
        var sb = new StringBuilder(ohneTokens.Length);
        foreach (var ch in ohneTokens)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.ToString();
    }

    /// <summary>Lesbarer Mitarbeiter-Name: die Bezeichnung ohne das Zeit-Token, gleichmäßig kollabierte Leerzeichen.</summary>
    internal static string MitarbeiterAnzeige(string? bezeichnung)
    {
        var ohneTokens = ZeitTokenRegex.Replace(bezeichnung ?? string.Empty, " ");
        return Regex.Replace(ohneTokens, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Ermittelt den Tag (Datumstrenner-Bezeichnung) mit den meisten summierten Arbeits-/Fahrzeit-Stunden pro
    /// Mitarbeiter. Vor dem ersten Datumstrenner auftauchende Zeiten gelten unter dem leeren Tagesschlüssel "" als
    /// eigener Tag.
    /// </summary>
    public static Ergebnis MaxTagesStundenProMitarbeiter(IEnumerable<Produkt>? positionen)
    {
        if (positionen is null)
        {
            return new Ergebnis(0m, string.Empty, string.Empty);
        }

        // Starting at zero, a run with no positive hours leaves the day and employee empty.
        decimal maxStunden = 0m;
        var maxTag = string.Empty;
        var maxMitarbeiter = string.Empty;

        // Keys are already lowercased, so ordinal comparison is enough. Both maps are cleared at
        // each separator, which means sums never carry over from one day to the next.
        var summen = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var anzeige = new Dictionary<string, string>(StringComparer.Ordinal);
        var aktuellerTag = string.Empty;

        void PruefeTag()
        {
            foreach (var kv in summen)
            {
                // The comparison is strict, so on a tie the earlier day, and within a day the
                // first key reached in the dictionary, keeps the result. A later day with the same
                // total never replaces it.
                if (kv.Value > maxStunden)
                {
                    maxStunden = kv.Value;
                    maxTag = aktuellerTag;
                    maxMitarbeiter = anzeige.TryGetValue(kv.Key, out var an) ? an : string.Empty;
                }
            }
        }

        foreach (var p in positionen)
        {
            if (p is null)
            {
                continue;
            }

            if (IstDatumsTrenner(p))
            {
                // The finished day has to be scored before the sums are cleared and the tag
                // changes. Otherwise its totals would be lost or credited to the next date.
                PruefeTag();
                summen.Clear();
                anzeige.Clear();
                // Tagesbezeichner ist das Datum aus dem Trenner ohne "_" und Leerzeichen an den Raendern.
                aktuellerTag = (p.Bezeichnung ?? string.Empty).Trim().Trim('_').Trim();
                continue;
            }

            if (!IstArbeitsOderFahrzeit(p))
            {
                continue;
            }

            // Lines that differ only in the time token, case or punctuation share one key. So
            // "Arbeitszeit Realisierung" and "Fahrtzeit realisierung" are summed together, and
            // their 5 h + 4 h gives 9 h on the same day.
            var schluessel = MitarbeiterSchluessel(p.Bezeichnung);
            if (!summen.ContainsKey(schluessel))
            {
                // The display name comes from the first line seen for a key that day. Later
                // spellings of the same key never change it.
                summen[schluessel] = 0m;
                anzeige[schluessel] = MitarbeiterAnzeige(p.Bezeichnung);
            }

            // Negative or zero quantities add nothing, so a correction line with negative hours
            // cannot lower a day's sum. Example: 5 h, then -2 h, then 4 h gives 9 h, not 7 h.
            summen[schluessel] += p.SelectedAnzahl > 0m ? p.SelectedAnzahl : 0m;
        }

        // The last day has no following separator, so it is only scored here. Without this call
        // the final day would never count.
        PruefeTag();

        return new Ergebnis(maxStunden, maxTag, maxMitarbeiter);
    }

    /// <summary>
    /// Ergebnis der Auswertung: höchste summierte Stunden eines einzelnen Mitarbeiters an einem Tag, dazu Tagesbezeichner
    /// (Datum aus dem Trenner, "" ohne Trenner) und - sofern eine Zeit-Position mit Mitarbeiter-Bezeichnung vorhanden ist -
    /// der Mitarbeiter-Name. Kein Vorschlag liegt bei Stunden unter 8 h.
    /// </summary>
    public readonly struct Ergebnis
    {
        /// <summary>Erstellt ein Ergebnis. Fehlende Bezeichnungen fallen auf eine leere Zeichenfolge zurück.</summary>
        public Ergebnis(decimal stunden, string tagLabel, string mitarbeiterLabel)
        {
            Stunden = stunden;
            TagLabel = tagLabel ?? string.Empty;
            MitarbeiterLabel = mitarbeiterLabel ?? string.Empty;
        }

        /// <summary>Summierte Stunden des ermittelten Mitarbeiter-Tages-Paars.</summary>
        public decimal Stunden { get; }

        /// <summary>Tagesbezeichner (Datumstrenner-Text), leer vor dem ersten Trenner.</summary>
        public string TagLabel { get; }

        /// <summary>Mitarbeiter-Name; leer, wenn keine Zeit-Position bzw. Bezeichnung vorhanden ist.</summary>
        public string MitarbeiterLabel { get; }

        /// <summary><see cref="Stunden"/> von mindestens <see cref="SpesenSchwelleStunden"/> (8 h).</summary>
        public bool SchwelleErreicht => Stunden >= SpesenSchwelleStunden;
    }
}
