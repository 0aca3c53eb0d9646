namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>Ergebnis der Prüfung einer Kontonummer gegen einen Kontenrahmen.</summary>
/// <param name="Art">Sachkonto, Personenkonto oder ungültig - sagt NICHTS über die Buchbarkeit.</param>
/// <param name="Nummer">Kontonummer ohne führende Nullen; bei ungültiger Eingabe die getrimmte Eingabe.</param>
/// <param name="Info">Fundstelle im Kontenrahmen; nur bei Sachkonten vorhanden, sofern ein Katalog geprüft wurde.</param>
/// <param name="Fehler">Fehlerschlüssel aus <see cref="DatevKontoPruefung"/> oder <c>null</c>.</param>
public sealed record DatevKontoBefund(
    DatevKontoArt Art,
    string Nummer,
    DatevKontoInfo? Info,
    string? Fehler)
{
    /// <summary>Buchbar ist eine Nummer ohne Fehler.</summary>
    public bool IstBebuchbar => Fehler is null;
}

/// <summary>Reine Kontoprüfung ohne Zustand und ohne Ein-/Ausgabe.</summary>
public static class DatevKontoPruefung
{
    public const string FehlerUngueltig = "ungueltig";
    public const string FehlerUnbekannt = "unbekannt";
    public const string FehlerSammelkonto = "sammelkonto";

    public static DatevKontoBefund Pruefe(string? konto, byte sachkontenlaenge, IDatevKontenNachschlag? katalog)
    {
        var nummer = (konto ?? "").Trim();
        var ziffernlos = nummer.All(char.IsAsciiDigit);
        if (nummer.Length == 0 || nummer.Length > 9 || !ziffernlos)
            return new DatevKontoBefund(DatevKontoArt.Ungueltig, nummer, null, FehlerUngueltig);

        // Cannot fail here, since at most nine ASCII digits always fit in a long.
        var wert = long.Parse(nummer, System.Globalization.CultureInfo.InvariantCulture);
        // Lengths outside 4 to 8 fall back to 4.
        var laenge = sachkontenlaenge is >= 4 and <= 8 ? sachkontenlaenge : (byte)4;
        var obergrenze = Zehnhoch(laenge);          // erste Nummer oberhalb der Sachkonten
        // Example with length 4: ledger accounts are 1 to 9999 and personal accounts 10000 to
        // 99999.
        var gesamt = Zehnhoch(laenge + 1);          // erste Nummer oberhalb der Personenkonten

        // Drops leading zeros, e.g. "0042" becomes "42".
        var anzeige = wert.ToString(System.Globalization.CultureInfo.InvariantCulture);

        if (wert == 0 || wert >= gesamt)
            return new DatevKontoBefund(DatevKontoArt.Ungueltig, anzeige, null, FehlerUngueltig);

        if (wert >= obergrenze)
            return new DatevKontoBefund(DatevKontoArt.Personenkonto, anzeige, null, null);

        // Above length 4 a ledger number must carry its leading zeros: with length 6, "1200" fails
        // and "001200" passes.
        if (laenge > 4 && nummer.Length < laenge)
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, anzeige, null, FehlerUngueltig);

        if (katalog is null)
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, anzeige, null, null);

        // The catalog is keyed by the first four digits after padding to the account length:
        // length 6 and "120050" look up "1200", length 4 and "42" look up "0042".
        var spalte = anzeige.PadLeft(laenge, '0')[..4];
        var info = katalog.Finde(spalte);
        if (info is null)
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, anzeige, null, FehlerUnbekannt);

        if (info.IstSammelkonto)
            return new DatevKontoBefund(DatevKontoArt.Sachkonto, anzeige, info, FehlerSammelkonto);

        return new DatevKontoBefund(DatevKontoArt.Sachkonto, anzeige, info, null);
    }

    private static long Zehnhoch(int n)
    {
        long e = 1;
        for (var i = 0; i < n; i++) e *= 10;
        return e;
    }
}
