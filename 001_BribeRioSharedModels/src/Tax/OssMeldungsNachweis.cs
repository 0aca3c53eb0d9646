using System.Globalization;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Reine Eingabevalidierung für Zahlung und Übermittlung einer OSS-Meldung.
/// Ausgelagert, damit sie ohne Datenbank testbar ist.
/// </summary>
public static class OssMeldungsNachweis
{
    /// <summary>Maximale Länge des Referenztexts der Übermittlung.</summary>
    public const int UebermittlungsreferenzMaxLaenge = 128;

    /// <summary>Maximale Länge des Verwendungszwecks der Zahlung.</summary>
    public const int ZahlungsreferenzMaxLaenge = 256;

    /// <summary>Maximale Länge einer Bankumsatz-ID (z. B. eine Referenz aus dem Abgleich).</summary>
    public const int BankTransaktionIdMaxLaenge = 128;

    /// <summary>Abweichungstoleranz bei Betragsvergleichen.</summary>
    public const decimal Toleranz = 0.01m;

    /// <summary>Leerwerte und reiner Leerraum zählen als nicht angegeben.</summary>
    public static string? Bereinige(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Weicht der Betrag vom Zahlbetrag um mehr als die Toleranz ab?</summary>
    public static bool WeichtAb(decimal betrag, decimal zahlbetrag) => Math.Abs(betrag - zahlbetrag) > Toleranz;

    /// <summary>
    /// Bankumsätze und Aufträge sind kalendertagsgebunden — eine Uhrzeit oder eine
    /// fremde Zeitzone haben in diesen Datenbestand nichts zu suchen.
    /// </summary>
    public static DateTime AlsKalendertag(DateTime datum) => DateTime.SpecifyKind(datum.Date, DateTimeKind.Utc);

    /// <summary>Hinweistext einer Übermittlung.</summary>
    public static string? UebermittlungBegruendung(string? referenz)
    {
        // A reference that is empty or only whitespace produces no note at all, not an empty one.
        var r = Bereinige(referenz);
        return r == null ? null : "Referenz der Uebermittlung: " + r;
    }

    /// <summary>Hinweistext einer Zahlung inklusive Abweichungshinweis.</summary>
    public static string ZahlungBegruendung(DateTime tag, decimal betrag, string? referenz, string? bankTransaktionId, decimal zahlbetrag)
    {
        // The invariant culture keeps the decimal point fixed regardless of the user's language;
        // for example, "Zahlung 1234.50 EUR".
        var text = string.Format(CultureInfo.InvariantCulture, "Zahlung {0:0.00} EUR am {1:yyyy-MM-dd}", betrag, tag);
        var r = Bereinige(referenz);
        if (r != null) text += "; Verwendungszweck: " + r;
        var tx = Bereinige(bankTransaktionId);
        if (tx != null) text += "; Bankumsatz: " + tx;
        // Only a difference above 0.01 is noted; exactly 0.01 is not. For example, paying 100.00
        // against 100.50 due appends "um -0.50 EUR ab".
        if (WeichtAb(betrag, zahlbetrag))
            text += string.Format(CultureInfo.InvariantCulture, "; weicht vom Zahlbetrag der Meldung ({0:0.00} EUR) um {1:+0.00;-0.00} EUR ab", zahlbetrag, betrag - zahlbetrag);
        return text + ".";
    }
}
