using BribeRio.SharedModels.Ebay;

namespace BribeRio.Database;

/// <summary>
/// Die reinen Regeln der eBay-Zentrale: Bereiche und Schlüssel prüfen, Zeilen auf die Spaltenbreite
/// kürzen und Zeiten auf UTC einnorden — ohne Verbindungsobjekt und ohne SQL.
///
/// Ein Bereich ist ein Name oder ein Präfix (er endet mit Punkt): <c>nutzung</c> nennt genau diesen
/// Bereich, <c>nutzung.</c> jeden darunter.
/// </summary>
internal static class EbayZentraleRegeln
{
    /// <summary>Fehlertext, wenn die Tabellen der Migration 315 noch nicht eingespielt sind.</summary>
    internal const string NichtEingespielt = "Die Ablage der eBay-Zentrale (Migration 315) ist in dieser Datenbank nicht eingespielt.";

    /// <summary>Der Fehlertext, wenn ein Eintrag zu einer anderen Firma gehört.</summary>
    private const string FremdeFirma = "Ein Eintrag der eBay-Zentrale gehört zu einer anderen Firma als der angemeldeten — nach einem Firmenwechsel die eBay-Zentrale neu öffnen.";

    /// <summary>
    /// Die Prüfung des Bereichs einer Zeile: nicht leer, nicht mit Punkt endend, höchstens 100 Zeichen.
    /// </summary>
    internal static void DatensatzBereichPruefen(string bereich, string parameter)
    {
        // A stored row may not end with a dot, because a trailing dot marks a prefix in filters
        // and deletes.
        if (string.IsNullOrWhiteSpace(bereich) || bereich.EndsWith('.'))
        {
            throw new ArgumentException("Bereich fehlt oder endet mit Punkt.", parameter);
        }
        if (bereich.Length > 100)
        {
            throw new ArgumentException($"Der Bereich ist länger als {100} Zeichen.", parameter);
        }
    }

    /// <summary>
    /// Die Prüfung eines Filters oder Löschens: auch ein Präfix ist zulässig, nur ein bloßer Punkt nicht.
    /// </summary>
    internal static void FilterBereichPruefen(string bereich, string parameter)
    {
        // Only the test for a lone dot trims, so " . " is refused. The length limit counts the
        // untrimmed text.
        if (string.IsNullOrWhiteSpace(bereich) || bereich.Trim() == ".")
        {
            throw new ArgumentException("Bereich fehlt.", parameter);
        }
        if (bereich.Length > 100)
        {
            throw new ArgumentException($"Der Bereich ist länger als {100} Zeichen.", parameter);
        }
    }

    /// <summary>Ein Präfix endet mit Punkt.</summary>
    internal static bool IstPraefix(string bereich) => bereich.EndsWith('.');

    /// <summary>Die Prüfung eines Schlüssels: nicht leer, höchstens 400 Zeichen.</summary>
    internal static void SchluesselPruefen(string schluessel, string parameter)
    {
        if (string.IsNullOrWhiteSpace(schluessel))
        {
            throw new ArgumentException("Jeder Datensatz braucht einen Schlüssel.", parameter);
        }
        if (schluessel.Length > 400)
        {
            throw new ArgumentException($"Der Schlüssel ist länger als {400} Zeichen.", parameter);
        }
    }

    /// <summary>
    /// Die Prüfung der Schlüsselliste eines Löschens: die Liste darf nicht <c>null</c> sein und keinen
    /// <c>null</c>-Eintrag enthalten.
    /// </summary>
    internal static List<string> BehaltenPruefen(IReadOnlyCollection<string?> behalten, string parameter)
    {
        if (behalten is null)
        {
            throw new ArgumentNullException(parameter);
        }
        var keys = new List<string>(behalten.Count);
        foreach (var key in behalten)
        {
            // Only null is refused. Empty strings stay in the list, and an empty list is allowed.
            if (key is null)
            {
                throw new ArgumentException("Die Schlüsselliste enthält einen leeren Eintrag (null).", parameter);
            }
            keys.Add(key);
        }
        return keys;
    }

    /// <summary>
    /// Jede Zeile geprüft und normalisiert: Firma, Bereich und Schlüssel geprüft, Freitexte gekürzt, Zeiten
    /// in UTC, der Betrag auf vier Stellen gerundet. Ein wiederholter Schlüssel ersetzt die frühere Zeile an
    /// deren Stelle.
    /// </summary>
    internal static List<EbayDatensatzModel> ZeilenVorbereiten(IReadOnlyList<EbayDatensatzModel> zeilen, int firma)
    {
        ArgumentNullException.ThrowIfNull(zeilen);
        var vorbereitet = new List<EbayDatensatzModel>(zeilen.Count);
        var letzter = new Dictionary<(string Bereich, string Schluessel), int>();
        foreach (var z in zeilen)
        {
            if (z is null)
            {
                throw new ArgumentException("Eine Zeile fehlt (null).", nameof(zeilen));
            }
            if (z.FirmaId != firma)
            {
                throw new InvalidOperationException(FremdeFirma);
            }
            DatensatzBereichPruefen(z.Bereich, nameof(zeilen));
            SchluesselPruefen(z.Schluessel, nameof(zeilen));
            // Version is always 1, and GeaendertUtc is the moment of preparation, not a value from
            // the input. Betrag rounds to four places with midpoints away from zero rather than to
            // even. DatenJson replaces only null or empty; whitespace is kept.
            var zeile = new EbayDatensatzModel
            {
                FirmaId = firma,
                Bereich = z.Bereich,
                Schluessel = z.Schluessel,
                Titel = Kurz(z.Titel, 500),
                Status = Kurz(z.Status, 100),
                DatumUtc = Utc(z.DatumUtc),
                Betrag = z.Betrag is { } b ? Math.Round(b, 4, MidpointRounding.AwayFromZero) : null,
                Waehrung = Kurz(z.Waehrung, 10),
                Bezug = Kurz(z.Bezug, 200),
                Kunde = Kurz(z.Kunde, 200),
                DatenJson = string.IsNullOrEmpty(z.DatenJson) ? "{}" : z.DatenJson,
                AbgerufenUtc = Utc(z.AbgerufenUtc),
                GeaendertUtc = DateTime.UtcNow,
                Version = 1,
            };
            // A repeated (Bereich, Schluessel) pair replaces the earlier row in the earlier row's
            // position, so rows A, B, A2 give A2, B. Tuple keys compare strings ordinally, so keys
            // differing only in case stay separate rows.
            if (letzter.TryGetValue((zeile.Bereich, zeile.Schluessel), out var stelle))
            {
                vorbereitet[stelle] = zeile;
            }
            else
            {
                letzter[(zeile.Bereich, zeile.Schluessel)] = vorbereitet.Count;
                vorbereitet.Add(zeile);
            }
        }
        return vorbereitet;
    }

    /// <summary>
    /// Ein Abrufstand geprüft und normalisiert: Firma und Bereich geprüft, Zeiten in UTC, Texte gekürzt.
    /// </summary>
    internal static EbayAbrufstandModel AbrufstandVorbereiten(EbayAbrufstandModel stand, int firma)
    {
        ArgumentNullException.ThrowIfNull(stand);
        if (stand.FirmaId != firma)
        {
            throw new InvalidOperationException(FremdeFirma);
        }
        if (string.IsNullOrWhiteSpace(stand.Bereich))
        {
            throw new ArgumentException("Bereich fehlt.", nameof(stand));
        }
        if (stand.Bereich.Length > 100)
        {
            throw new ArgumentException($"Der Bereich ist länger als {100} Zeichen.", nameof(stand));
        }
        return new EbayAbrufstandModel
        {
            FirmaId = firma,
            Bereich = stand.Bereich,
            BeginnUtc = Utc(stand.BeginnUtc),
            EndeUtc = Utc(stand.EndeUtc),
            Erfolg = stand.Erfolg,
            Anzahl = stand.Anzahl,
            Fortsetzung = Kurz(stand.Fortsetzung, 2000),
            Fehler = Kurz(stand.Fehler, 4000),
            GeaendertUtc = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Ein Eintrag des Aktionsprotokolls: Firma geprüft, Pflichtfelder geprüft, Zeitpunkt in UTC, Freitexte
    /// gekürzt; ohne eigene Benutzerkennung gilt <paramref name="benutzerId"/>.
    /// </summary>
    internal static EbayAktionModel AktionVorbereiten(EbayAktionModel aktion, int firma, Guid? benutzerId)
    {
        ArgumentNullException.ThrowIfNull(aktion);
        if (aktion.FirmaId != firma)
        {
            throw new InvalidOperationException(FremdeFirma);
        }
        PflichtPruefen(aktion.Bereich, 100, nameof(aktion.Bereich));
        PflichtPruefen(aktion.Aktion, 200, nameof(aktion.Aktion));
        PflichtPruefen(aktion.Risiko, 40, nameof(aktion.Risiko));
        PflichtPruefen(aktion.Quelle, 20, nameof(aktion.Quelle));
        // A user id on the entry takes precedence; benutzerId fills in only when that id is null.
        // Ergebnis is never null afterwards.
        return new EbayAktionModel
        {
            FirmaId = firma,
            ZeitUtc = Utc(aktion.ZeitUtc),
            Bereich = aktion.Bereich,
            Aktion = aktion.Aktion,
            Risiko = aktion.Risiko,
            Ziel = Kurz(aktion.Ziel, 400),
            Erfolg = aktion.Erfolg,
            Ergebnis = Kurz(aktion.Ergebnis, 4000) ?? "",
            Meldungen = aktion.Meldungen,
            Benutzer = Kurz(aktion.Benutzer, 200),
            Quelle = aktion.Quelle,
            ArgumenteJson = aktion.ArgumenteJson,
            UserId = aktion.UserId ?? benutzerId,
        };
    }

    /// <summary>Seite und Seitengröße in gültiger, begrenzter Form.</summary>
    internal static (int Ueberspring, int Groesse) Seite(EbayDatensatzFilter filter)
    {
        var groesse = Math.Clamp(filter.Groesse, 1, 1000);
        var seite = Math.Max(0, filter.Seite);
        // The product is formed in long so that a large page number cannot overflow. It is capped
        // so that skip plus size still fits an int. Page 3 at size 50 skips 150; size 0 becomes 1,
        // and a negative page becomes 0.
        return ((int)Math.Min((long)seite * groesse, int.MaxValue - groesse), groesse);
    }

    /// <summary>
    /// Ein Text auf die Spaltenbreite gekürzt. Liegt die Grenze mitten in einem Ersatzzeichenpaar, endet der
    /// Rest vor dem Paar, statt eine halbe Hälfte zu lassen.
    /// </summary>
    internal static string? Kurz(string? text, int laenge)
    {
        if (text is null || text.Length <= laenge)
        {
            return text;
        }
        // If the last kept char is a high surrogate, it is dropped too, so the result can be one
        // shorter than the column. "ab" followed by an emoji, cut to 3, gives "ab".
        var ende = char.IsHighSurrogate(text[laenge - 1]) ? laenge - 1 : laenge;
        return text[..ende];
    }

    /// <summary>
    /// Die UTC-Einnordung einer Zeit: ein <c>Local</c>-Zeitpunkt wird in UTC umgerechnet, ein unbestimmter
    /// (<c>Unspecified</c>) gilt als UTC.
    /// </summary>
    internal static DateTime Utc(DateTime wert) => wert.Kind switch
    {
        DateTimeKind.Utc => wert,
        DateTimeKind.Local => wert.ToUniversalTime(),
        _ => DateTime.SpecifyKind(wert, DateTimeKind.Utc),
    };

    /// <summary>Die Einnordung einer optionalen Zeit.</summary>
    internal static DateTime? Utc(DateTime? wert) => wert is { } zeit ? Utc(zeit) : null;

    /// <summary>Ein Pflichtfeld der Aktionsliste: nicht leer, höchstens <paramref name="laenge"/> Zeichen.</summary>
    internal static void PflichtPruefen(string? wert, int laenge, string was)
    {
        // These required fields are rejected when too long, not cut, unlike Ziel, Ergebnis and
        // Benutzer. The parameter name is always "aktion", while was names the field.
        if (string.IsNullOrWhiteSpace(wert))
        {
            throw new ArgumentException($"{was} fehlt.", "aktion");
        }
        if (wert.Length > laenge)
        {
            throw new ArgumentException($"{was} ist länger als {laenge} Zeichen.", "aktion");
        }
    }
}
