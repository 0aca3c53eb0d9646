namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>Kopfdaten eines DATEV-Exports — Mandantenbasis, Zeitraum und Festschreibung mit Defaults.</summary>
/// <remarks>
/// Die Mandantenbasis (Berater-/Mandantennummer, WJ-Beginn, Sachkonten-Länge) kann über
/// <see cref="AusProfil"/> aus einem DATEV-Profil übernommen werden. <see cref="Von"/>/<see cref="Bis"/> immer gesetzt.
/// </remarks>
public sealed class DatevKopfdaten
{
    public string BeraterNr { get; set; } = "";
    public string MandantNr { get; set; } = "";
    /// <summary>
    /// AusProfil also replaces a blank profile currency with EUR.
    /// </summary>
    public string Waehrung { get; set; } = "EUR";
    /// <summary>
    /// AusProfil strips the time of day from Von and Bis. IstEinMonat compares only their year and
    /// month.
    /// </summary>
    public DateTime Von { get; set; }
    public DateTime Bis { get; set; }

    /// <summary>Wirtschaftsjahres-Beginn als Monat (1-12), Default Januar.</summary>
    public byte WjBeginnMonat { get; set; } = 1;

    /// <summary>Wirtschaftsjahres-Beginn als Tag, Default 1.</summary>
    public byte WjBeginnTag { get; set; } = 1;

    /// <summary>Länge der Sachkontonummern, Default 4.</summary>
    public byte Sachkontonummernlaenge { get; set; } = 4;

    /// <summary>Herkunfts-Kennzeichen, Default "RE".</summary>
    public string HerkunftKennzeichen { get; set; } = "RE";

    /// <summary>DATEV-Diktatkürzel des aufrufenden Mitarbeiters.</summary>
    public string Diktatkuerzel { get; set; } = "";

    /// <summary>Festschreibungs-Kennzeichen des Exports.</summary>
    public bool Festschreibung { get; set; }

    /// <summary>Sachkontenrahmen als reiner Anzeige-Wert im Header, bereits in der Zielform übergeben.
    /// Leer = kein Wert bekannt.</summary>
    public string Sachkontenrahmen { get; set; } = "";

    /// <summary>Dateicodierung für die ganze Datei — Datei-Export-Parameter, nicht Header-Inhalt.</summary>
    public string DateiEncoding { get; set; } = "utf-8-bom";

    /// <summary>Beginn des Wirtschaftsjahrs, das <paramref name="zeitraumVon"/> enthält.</summary>
    public DateTime WirtschaftsjahresbeginnFuer(DateTime zeitraumVon)
    {
        // A month outside 1 to 12 is treated as January, so the DateTime constructor never throws.
        var monat = WjBeginnMonat is >= 1 and <= 12 ? WjBeginnMonat : (byte)1;
        var tage = DateTime.DaysInMonth(zeitraumVon.Year, monat);
        // An invalid day falls back to the 1st rather than to the month's last day. Day 31 with
        // February gives 1 February. Day 29 with February gives 1 February in a non-leap year.
        var tag = WjBeginnTag >= 1 && WjBeginnTag <= tage ? WjBeginnTag : (byte)1;
        var dieserWj = new DateTime(zeitraumVon.Year, monat, tag);
        // A fiscal-year start later than the period start belongs to the previous year. With a
        // start of 1 July and a period from 15.03.2024, the result is 01.07.2023. A start on that
        // same day counts as already begun, because the comparison ignores the time of day.
        return dieserWj <= zeitraumVon.Date ? dieserWj : dieserWj.AddYears(-1);
    }

    /// <summary>Ob <see cref="Von"/> und <see cref="Bis"/> im selben Kalendermonat liegen.</summary>
    public bool IstEinMonat => Von.Year == Bis.Year && Von.Month == Bis.Month;

    /// <summary>Stapelbezeichnung — bei einem einzelnen Monat mit Monat/Jahr.</summary>
    public string Stapelbezeichnung => IstEinMonat
        ? "Eingangsbelege " + Von.ToString("MM'/'yyyy", System.Globalization.CultureInfo.InvariantCulture)
        : "Eingangsbelege";

    /// <summary>Kopfdaten aus einem Mandantenbasis-Profil; leerer Sachkontenrahmen falls nicht übergeben.</summary>
    public static DatevKopfdaten AusProfil(DatevProfil profil, DateTime von, DateTime bis, string? sachkontenrahmen) =>
        profil is null ? throw new ArgumentNullException(nameof(profil)) : new DatevKopfdaten
        {
            BeraterNr = profil.BeraterNr,
            MandantNr = profil.MandantNr,
            Waehrung = string.IsNullOrWhiteSpace(profil.Waehrung) ? "EUR" : profil.Waehrung,
            Von = von.Date,
            Bis = bis.Date,
            WjBeginnMonat = profil.WjBeginnMonat,
            WjBeginnTag = profil.WjBeginnTag,
            Sachkontonummernlaenge = profil.Sachkontonummernlaenge,
            HerkunftKennzeichen = profil.HerkunftKennzeichen,
            Diktatkuerzel = profil.Diktatkuerzel,
            Festschreibung = profil.Festschreibung,
            Sachkontenrahmen = sachkontenrahmen ?? "",
            DateiEncoding = profil.DateiEncoding
        };
}
