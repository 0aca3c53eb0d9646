using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Kontierung;

/// <summary>
/// Stempelt die Herkunft der Kopfkontierung an einen Beleg.
/// </summary>
public static class KopfKontierungsHerkunft
{
    /// <summary>Herkunft, die als bestaetigt zaehlt. Unbekannt nie.</summary>
    public static bool ZaehltAlsBestaetigt(KontierungsHerkunft herkunft)
        => herkunft == KontierungsHerkunft.Mensch || herkunft == KontierungsHerkunft.KI;

    /// <summary>Ob ein Konto gesetzt ist (Kategoriename, Konto-Id oder Sachkonto).</summary>
    public static bool HatKonto(BelegModel? beleg)
        => beleg is not null
           && (!string.IsNullOrWhiteSpace(beleg.Kategorie)
               || beleg.KategorieId is > 0
               || !string.IsNullOrWhiteSpace(beleg.Sachkonto));

    /// <summary>Stempelt den Beleg.</summary>
    public static void Stemple(
        BelegModel beleg,
        KontierungsHerkunft herkunft,
        Guid? benutzer,
        DateTime jetzt)
    {
        if (beleg is null) throw new ArgumentNullException(nameof(beleg));
        // Without an account the stamp is reset to Unbekannt and the given herkunft is ignored, so
        // no earlier confirmation outlives the account.
        if (!HatKonto(beleg))
        {
            beleg.KontierungQuelle = KontierungsHerkunft.Unbekannt;
            beleg.KontierungBestaetigtVon = null;
            beleg.KontierungBestaetigtAm = null;
            return;
        }

        beleg.KontierungQuelle = herkunft;
        // Guid.Empty is stored as null, like no user at all.
        beleg.KontierungBestaetigtVon = benutzer is { } b && b != Guid.Empty ? b : null;
        // Times of kind Utc are kept as they are. Unspecified times are treated as local by
        // ToUniversalTime.
        beleg.KontierungBestaetigtAm = Utc(jetzt);
    }

    /// <summary>
    /// Hat die Speicherung das Konto beruehrt? Ohne Urzustand gilt jedes
    /// gesetzte Konto als geaendert.
    /// </summary>
    public static bool KontoGeaendert(BelegModel? vorher, BelegModel nachher)
    {
        if (nachher is null) throw new ArgumentNullException(nameof(nachher));
        if (vorher is null) return HatKonto(nachher);
        // Only Kategorie and Sachkonto are compared. A change of KategorieId alone counts as
        // unchanged.
        return !KontoGleich(vorher.Kategorie, vorher.Sachkonto, nachher.Kategorie, nachher.Sachkonto);
    }

    /// <summary>Gleichheit der Konto-Felder; Leerraum wird einheitlich gewertet.</summary>
    public static bool KontoGleich(string? kategorieA, string? sachkontoA, string? kategorieB, string? sachkontoB)
        => string.Equals(Einheitlich(kategorieA), Einheitlich(kategorieB), StringComparison.OrdinalIgnoreCase)
           && string.Equals(Einheitlich(sachkontoA), Einheitlich(sachkontoB), StringComparison.Ordinal);

    /// <summary>
    /// Vorgang beim Speichern aus der Maske: neuer Beleg oder geaendertes Konto
    /// bekommen die Herkunft Mensch; sonst bleibt die Herkunft erhalten.
    /// </summary>
    public static void BeimSpeichern(BelegModel? urzustand, BelegModel beleg, Guid? benutzer, DateTime jetzt)
    {
        if (beleg is null) throw new ArgumentNullException(nameof(beleg));
        // An Id of zero or below marks an unsaved document, which is always stamped even if its
        // account did not change.
        if (beleg.Id <= 0 || KontoGeaendert(urzustand, beleg))
            Stemple(beleg, KontierungsHerkunft.Mensch, benutzer, jetzt);
    }

    /// <summary>UTC-Zeit (vorhandene UTC-Zeiten bleiben erhalten).</summary>
    public static DateTime Utc(DateTime zeit)
        => zeit.Kind == DateTimeKind.Utc ? zeit : zeit.ToUniversalTime();

    /// <summary>
    /// An empty separator array splits on whitespace, so "  Buero   Bedarf " becomes "Buero Bedarf"
    /// and null becomes "".
    /// </summary>
    private static string Einheitlich(string? text)
        => string.Join(" ", (text ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
}
