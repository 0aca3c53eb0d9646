using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung;

/// <summary>Ein einzelnes Pflichtfeld-/Wertefehler der <see cref="DatevProfilValidator"/>-
/// Pruefung eines <see cref="DatevProfil"/>.</summary>
/// <param name="Feld">Der Konfigurationsfeldname, den etwa ein UI-Dialog hervorheben will.</param>
/// <param name="Meldung">Die fuer Anwendende lesbare Beschreibung des Mangels.</param>
public sealed record DatevProfilFehler(string Feld, string Meldung);

/// <summary>
/// Prueft das <see cref="DatevProfil"/> auf Pflichtfelder und gueltige Wertebereiche.
/// Der DATEV-Export ist nur auf einem vollstaendigen Profil
/// moeglich: Beraternummer, Mandantennummer, Wirtschaftsjahresbeginn,
/// Sachkontonummernlaenge, Waehrung, Herkunftskennzeichen, Diktatkuerzel und Encoding.
/// Kein Wert wird einfach angenommen.
/// </summary>
public static class DatevProfilValidator
{
    // utf-8-bom = UTF-8 mit BOM (Microsoft Encoding.UTF8 / StreamWriter default),
    // windows-1252 = ANSI-Codepage.
    public static readonly string[] ErlaubteEncodings = new[] { "utf-8-bom", "windows-1252" };

    /// <summary>
    /// Liefert alle Pflichtfeld-/Wertefehler eines <see cref="DatevProfil"/> -- leer, wenn
    /// der Exportablauf freigegeben werden kann.
    /// </summary>
    /// <param name="profil">Die zu pruefenden Profilangaben (hier kann null sein).</param>
    /// <returns>Alle Befunde; eine leere Liste bedeutet: keine Beanstandung.</returns>
    public static IReadOnlyList<DatevProfilFehler> Pruefe(DatevProfil? profil)
    {
        // Findings are collected rather than stopping at the first, so every faulty field is
        // reported at once.
        List<DatevProfilFehler> fehler = new();
        // Without a profile there is nothing to check, so only this single finding is returned.
        if (profil is null)
        {
            fehler.Add(new DatevProfilFehler(
                "DatevProfil",
                "Es ist kein DATEV-Profil hinterlegt. Bitte unter Einstellungen → DATEV anlegen."));
            return fehler;
        }

        // Zahl runs only after the digit check passes, so it always parses here; "0999" passes the
        // length check but is 999, below 1001.
        if (!IstZiffernfolge(profil.BeraterNr, 4, 7) || Zahl(profil.BeraterNr) < 1001)
            fehler.Add(new DatevProfilFehler("BeraterNr",
                "Die Beraternummer muss aus 4 bis 7 Ziffern bestehen (ab 1001)."));
        // Any all-zero value such as "00" parses to 0 and is rejected.
        if (!IstZiffernfolge(profil.MandantNr, 1, 5) || Zahl(profil.MandantNr) < 1)
            fehler.Add(new DatevProfilFehler("MandantNr",
                "Die Mandantennummer muss aus 1 bis 5 Ziffern bestehen und darf nicht 0 sein."));

        if (profil.Sachkontonummernlaenge is < 4 or > 8)
            fehler.Add(new DatevProfilFehler("Sachkontonummernlaenge",
                "Die Sachkontonummernlaenge muss zwischen 4 und 8 liegen."));

        // Only the trimmed length is checked, not the characters, so "EU " fails but "123" passes.
        if ((profil.Waehrung ?? "").Trim().Length != 3)
            fehler.Add(new DatevProfilFehler("Waehrung",
                "Das Waehrungskennzeichen muss genau 3 Zeichen haben, zum Beispiel EUR."));

        string herkunft = (profil.HerkunftKennzeichen ?? "").Trim();
        // Besides ASCII letters and digits, IstWortzeichen also accepts an underscore.
        if (herkunft.Length is < 1 or > 2 || !herkunft.All(IstWortzeichen))
            fehler.Add(new DatevProfilFehler("HerkunftKennzeichen",
                "Das Herkunftskennzeichen muss aus 1 bis 2 Buchstaben oder Ziffern bestehen."));

        string diktat = (profil.Diktatkuerzel ?? "").Trim();
        // An empty or whitespace-only code is allowed; otherwise it must be exactly two uppercase
        // ASCII letters.
        if (diktat.Length > 0
            && (diktat.Length != 2 || !diktat.All(c => c is >= 'A' and <= 'Z')))
        {
            fehler.Add(new DatevProfilFehler("Diktatkuerzel",
                "Das Diktatkuerzel ist leer oder besteht aus zwei Grossbuchstaben."));
        }

        PruefeWirtschaftsjahr(profil, fehler);

        // Ordinal, untrimmed comparison: "UTF-8-BOM" or " utf-8-bom" is rejected, and null becomes
        // "" and fails.
        if (!ErlaubteEncodings.Contains(profil.DateiEncoding ?? "", StringComparer.Ordinal))
        {
            fehler.Add(new DatevProfilFehler("DateiEncoding",
                "Das Encoding muss 'utf-8-bom' oder 'windows-1252' sein."));
        }

        return fehler;
    }

    /// <summary>Vorpruefung - der Exportablauf darf seine Datei erst oeffnen und schreiben,
    /// wenn dieses Resultat leer ist.</summary>
    /// <param name="profil">Die zu pruefenden Profilangaben (hier kann null sein).</param>
    public static bool IstExportbereit(DatevProfil? profil) => Pruefe(profil).Count == 0;

    /// <summary>Der Tag des Wirtschaftsjahresbeginns muss im Monat vorkommen
    /// (gemessen an einem Nicht-Schaltjahr, Februar also hoechstens 28); der Monat mit 1-12.</summary>
    private static void PruefeWirtschaftsjahr(DatevProfil profil,
                                              List<DatevProfilFehler> fehler)
    {
        // Returns early because DateTime.DaysInMonth throws for a month outside 1-12, so the day
        // is only checked once the month is valid.
        if (profil.WjBeginnMonat is < 1 or > 12)
        {
            fehler.Add(new DatevProfilFehler("WjBeginnMonat",
                "Der Monat des Wirtschaftsjahresbeginns muss zwischen 1 und 12 liegen."));
            return;
        }
        // 2001 is not a leap year, so February allows at most 28 days; month 2 with day 29 is
        // rejected.
        int maxTag = DateTime.DaysInMonth(2001, profil.WjBeginnMonat);
        if (profil.WjBeginnTag < 1 || profil.WjBeginnTag > maxTag)
            fehler.Add(new DatevProfilFehler("WjBeginnTag",
                "Der Tag des Wirtschaftsjahresbeginns muss zwischen 1 und "
                + maxTag.ToString(CultureInfo.InvariantCulture) + " liegen."));
    }

    /// <summary>Die Zahl einer Ziffernfolge, 0 bei fehlender oder nichtzahliger Eingabe.</summary>
    private static long Zahl(string wert)
        => long.TryParse((wert ?? "").Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out long zahl) ? zahl : 0;

    /// <summary>Einzelzeichenpruefung: ASCII-Buchstaben, Ziffern und Unterstrich;
    /// Umlaute u.ä. sind ausgeschlossen.</summary>
    private static bool IstWortzeichen(char c) => c
        is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_';

    /// <summary>Ob ein Wert ausschliesslich aus minLaenge..maxLaenge Ziffern besteht
    /// (Beraternummern, Mandantennummern).</summary>
    private static bool IstZiffernfolge(string? wert, int minLaenge, int maxLaenge)
    {
        string text = (wert ?? "").Trim();
        // Surrounding whitespace is trimmed first; a sign or inner space still fails.
        if (text.Length < minLaenge || text.Length > maxLaenge) return false;
        foreach (char c in text)
            if (c is < '0' or > '9') return false;
        return true;
    }
}
