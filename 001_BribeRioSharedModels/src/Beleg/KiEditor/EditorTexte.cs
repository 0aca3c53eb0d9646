/*
 * Turns text keys into display strings by asking an injected lookup function first, then the
 * built-in German dictionary, and finally returning the key itself. Satz fills placeholders using
 * the instance culture. If the resolved template is malformed, it retries with the built-in German
 * template. The other helpers use that same culture to format amounts, percentages, quantities,
 * ISO dates and shortened quotes, and to map document type names to amount labels. The dictionary
 * is static and shared. Each instance keeps only its lookup function and culture, both fixed at
 * construction.
 */
using System.Globalization;

namespace BribeRio.SharedModels.Beleg.KiEditor;

/// <summary>
/// Schlanker Text-Service für den KI-Editor. Er kennt keinerlei Resx- oder
/// Lokalisierungslogik – die entsteht in den Apps, in die Shared eingebunden
/// wird.
///
/// <para>Reihenfolge beim Auflösen eines Schlüssels:</para>
/// <list type="number">
///   <item>Nachschlage-Delegat der jeweiligen App – liefert <c>null</c> für
///         unbekannte Schlüssel.</item>
///   <item><see cref="Schluessel"/> als eigenständige, vollständige deutsche Fassung –
///         greift, wo es keine gemeinsame lokalisierte Textquelle gibt, sowie als
///         letzte Rettung in jeder App.</item>
/// </list>
/// </summary>
public sealed class EditorTexte
{
    /// <summary>
    /// The lookup here always returns null, so every key resolves through Schluessel and formats
    /// with de-DE conventions.
    /// </summary>
    public static EditorTexte Deutsch { get; } = new(
        nachschlagen: _ => null,
        kultur: CultureInfo.GetCultureInfo("de-DE"));

    /// <summary>Eigenständige deutsche Fassung aller Schlüssel.</summary>
    public static IReadOnlyDictionary<string, string> Schluessel { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // Feldnamen
            ["Feld.belegdatum"]          = "Belegdatum",
            ["Feld.leistung_von"]        = "Leistung von",
            ["Feld.leistung_bis"]        = "Leistung bis",
            ["Feld.lieferdatum"]         = "Lieferdatum",
            ["Feld.zahlungsziel_tage"]   = "Zahlungsziel",
            ["Feld.faellig_am"]          = "Fällig am",
            ["Feld.skonto_prozent"]      = "Skonto",
            ["Feld.skonto_tage"]         = "Skontofrist",
            ["Feld.gesamtrabatt_prozent"]= "Gesamtrabatt",
            ["Feld.versandkosten"]       = "Versandkosten",
            ["Feld.bestellnummer"]       = "Bestellnummer",
            ["Feld.projekt"]             = "Projekt",
            ["Feld.bemerkung"]           = "Bemerkung",
            ["Feld.kopftext"]            = "Einleitungstext",
            ["Feld.schlusstext"]         = "Schlusstext",
            ["Feld.sprache"]             = "Sprache",
            ["Feld.preismodus"]          = "Preisangabe",

            // Positionsfelder
            ["Feld.menge"]              = "Menge",
            ["Feld.einheit"]            = "Einheit",
            ["Feld.preis_netto"]        = "Einzelpreis netto",
            ["Feld.preis_brutto"]       = "Einzelpreis brutto",
            ["Feld.rabatt_prozent"]     = "Rabatt",
            ["Feld.ust_prozent"]        = "USt",
            ["Feld.bezeichnung"]        = "Bezeichnung",
            ["Feld.beschreibung"]       = "Beschreibung",
            ["Feld.artikelnr"]          = "Artikel-Nr.",
            ["Feld.hersteller"]         = "Hersteller",
            ["Feld.zustand"]            = "Zustand",
            ["Feld.seriennummer"]       = "Seriennummer",
            ["Feld.kunde"]              = "Kunde",

            // Gestaltete Sätze
            ["Satz.Feld"]               = "{0}: {1} → {2}",
            ["Satz.Position"]           = "Position {0} · {1}: {2} → {3}",
            ["Satz.PositionNeu"]        = "Position {0} neu: {1} × {2} à {3}",
            ["Satz.PositionEntfernt"]   = "Position {0} entfernt: {1}",
            ["Satz.PositionVerschoben"] = "Position {0} → Position {1}: {2}",
            ["Satz.Tage"]               = "{0} Tage",
            ["Satz.Leer"]               = "–",

            // Auswirkung
            ["Wirkung.Reduziert"]       = "{0} um {1} reduziert",
            ["Wirkung.Erhoeht"]         = "{0} um {1} erhöht",
            ["Wirkung.Gleich"]          = "{0} unverändert ({1})",
            ["Betrag.Rechnung"]         = "Rechnungsbetrag",
            ["Betrag.Angebot"]          = "Angebotsbetrag",
            ["Betrag.Auftrag"]          = "Auftragsbetrag",
            ["Betrag.Gutschrift"]       = "Gutschriftbetrag",
            ["Betrag.Beleg"]            = "Belegbetrag",

            // Preisangabe
            ["Modus.netto"]             = "netto",
            ["Modus.brutto"]            = "brutto",
        };

    /// <summary>
    /// Never null after construction. A null or empty result counts as "unknown" and falls through
    /// to Schluessel.
    /// </summary>
    private readonly Func<string, string?> _nachschlagen;

    public EditorTexte(Func<string, string?>? nachschlagen, CultureInfo kultur)
    {
        // Replacing a missing lookup with one that returns null lets Text call it without a null
        // check.
        _nachschlagen = nachschlagen ?? (_ => null);
        // A null culture falls back to de-DE, so the formatting helpers always have a culture to
        // use.
        Kultur = kultur ?? CultureInfo.GetCultureInfo("de-DE");
    }

    public CultureInfo Kultur { get; }

    /// <summary>Einzelner Text. Nie <c>null</c>; unbekannter Schlüssel ergibt den Schlüssel selbst.</summary>
    public string Text(string schluessel)
    {
        var app = _nachschlagen(schluessel);
        // An empty string from the app is ignored like null, so an app cannot blank out a key this
        // way.
        if (!string.IsNullOrEmpty(app)) return app;
        // Ordinal comparison makes keys case-sensitive. An unknown key such as "Feld.xyz" comes
        // back unchanged as "Feld.xyz".
        return Schluessel.TryGetValue(schluessel, out var fo) ? fo : schluessel;
    }

    /// <summary>Text mit Platzhaltern, z. B. <c>Satz("Satz.Feld", feldName, alt, neu)</c>.</summary>
    public string Satz(string schluessel, params object?[] werte)
    {
        var rohform = Text(schluessel);
        try
        {
            // Example: Satz("Satz.Feld", "Skonto", "2 %", "3 %") gives "Skonto: 2 % → 3 %". A
            // FormatException arises from broken braces or a placeholder index beyond the supplied
            // values.
            return string.Format(Kultur, rohform, werte);
        }
        catch (FormatException)
        {
            // Bei einer fehlerhaften App-Übersetzung greift die kanonische
            // Fassung, ohne sie der Rohtext.
            var sicher = Schluessel.TryGetValue(schluessel, out var fo) ? fo : rohform;
            // This second call sits outside the try, so a FormatException from the fallback
            // template reaches the caller.
            return string.Format(Kultur, sicher, werte);
        }
    }

    public string FeldName(string feld)
    {
        // Field names share the "Feld." prefix, so FeldName("menge") looks up "Feld.menge" and
        // yields "Menge" from the built-in dictionary.
        return Text("Feld." + feld);
    }

    /// <summary>Standardwert bei leerem Inhalt.</summary>
    public string Leer => Text("Satz.Leer");

    public string Betrag(decimal betrag, string waehrung = "EUR")
    {
        // Both "EUR" and an empty code become the euro sign, and any other code is appended as
        // given. With de-DE, 1234.5 becomes "1.234,50 €".
        var symbol = waehrung switch { "EUR" or "" => "€", _ => waehrung };
        return betrag.ToString("N2", Kultur) + " " + symbol;
    }

    /// <summary>
    /// "0.##" rounds to at most two decimals and drops trailing zeros, so under de-DE 19.00 gives
    /// "19 %" and 7.5 gives "7,5 %".
    /// </summary>
    public string Prozent(decimal wert) => wert.ToString("0.##", Kultur) + " %";
    /// <summary>
    /// Same scheme as Prozent with up to four decimals and no unit, so 2.50 gives "2,5".
    /// </summary>
    public string Menge(decimal wert)   => wert.ToString("0.####", Kultur);

    /// <summary>Datum gemäß Kulturformat; ungültige Eingabe unverändert.</summary>
    public string Datum(string? iso)
    {
        // Only the exact pattern year-month-day with four, two and two digits parses. The
        // invariant culture keeps parsing independent of Kultur.
        if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
        {
            // Null or empty input shows the placeholder dash. Any other unparseable text is passed
            // through unchanged.
            return string.IsNullOrEmpty(iso) ? Leer : iso;
        }
        // "d" is the culture's short date pattern.
        return d.ToString("d", Kultur);
    }

    /// <summary>Text in typografischen Anführungszeichen,
    /// gekürzt auf höchstens <paramref name="hoechst"/> Zeichen.</summary>
    public string Zitat(string text, int hoechst = 60)
    {
        if (string.IsNullOrWhiteSpace(text)) return Leer;
        var sauber = text.ReplaceLineEndings(" ").Trim();
        // Text longer than hoechst keeps hoechst - 1 characters plus an ellipsis. For example, 70
        // characters with the default 60 become 59 characters plus "…", 60 in total, before the
        // quotes are added.
        return "„" + (sauber.Length <= hoechst ? sauber : sauber[..(hoechst - 1)] + "…") + "“";
    }

    /// <summary>Betragswort je Belegart, z. B. "Rechnungsbetrag", "Angebotsbetrag".</summary>
    public string BetragsWort(string belegart)
    {
        // Matching is exact and case-sensitive. Any other type name, including a differently
        // spelled one, gets the generic "Betrag.Beleg" label.
        return belegart switch
        {
            "Rechnung" or "Abschlagsrechnung" or "Schlussrechnung" or "ProformaRechnung"
                or "Rechnungskorrektur" or "WiederkehrendeRechnung" => Text("Betrag.Rechnung"),
            "Angebot"          => Text("Betrag.Angebot"),
            "Auftrag" or "Auftragsbestaetigung" => Text("Betrag.Auftrag"),
            "Gutschrift"       => Text("Betrag.Gutschrift"),
            _                  => Text("Betrag.Beleg"),
        };
    }
}
