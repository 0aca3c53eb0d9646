namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Kopfdaten einer einzelnen Buchungsstapel-Datei.
/// </summary>
public sealed class DatevKopfdaten
{
    // --- Belegt durch die Profilseite ---

    /// <summary>Beraternummer. Belegt <see cref="DatevProfil.BeraterNr"/>.</summary>
    public string BeraterNr { get; set; } = "";

    /// <summary>Mandantennummer. Belegt <see cref="DatevProfil.MandantNr"/>.</summary>
    public string MandantNr { get; set; } = "";

    /// <summary>Währung. Belegt, von <see cref="DatevProfil.Waehrung"/>.</summary>
    public string Waehrung { get; set; } = "EUR";

    /// <summary>Beginn des Wirtschaftsjahres als Monat. Belegt <see cref="DatevProfil.WjBeginnMonat"/>.</summary>
    public byte WjBeginnMonat { get; set; } = 1;

    /// <summary>Beginn des Wirtschaftsjahres als Tag. Belegt <see cref="DatevProfil.WjBeginnTag"/>.</summary>
    public byte WjBeginnTag { get; set; } = 1;

    /// <summary>Länge der Sachkontonummer. Belegt <see cref="DatevProfil.Sachkontonummernlaenge"/>.</summary>
    public byte Sachkontonummernlaenge { get; set; } = 4;

    /// <summary>Herkunftskennzeichen (KNE Pos. 2). Belegt <see cref="DatevProfil.HerkunftKennzeichen"/>.</summary>
    public string HerkunftKennzeichen { get; set; } = "RE";

    /// <summary>Diktatkürzel. Belegt <see cref="DatevProfil.Diktatkuerzel"/>.</summary>
    public string Diktatkuerzel { get; set; } = "";

    /// <summary>Festschreibung. Belegt <see cref="DatevProfil.Festschreibung"/>.</summary>
    public bool Festschreibung { get; set; }

    /// <summary>
    /// Wirtschaftsjahresbeginn bezogen auf den Zeitraum.
    /// Aus <see cref="WjBeginnMonat"/> und <see cref="WjBeginnTag"/> ergibt sich der Beginn im
    /// Kalenderjahr des Zeitraums; liegt er nach dem Zeitraumbeginn, gilt der Beginn ein Jahr
    /// früher. Ungültige Monate oder Tage gelten als 1.
    /// </summary>
    public DateTime WirtschaftsjahresbeginnFuer(DateTime zeitraumVon)
    {
        // Ungültige Komponenten dürfen den Export nicht abbrechen lassen.
        byte monat = WjBeginnMonat is >= 1 and <= 12 ? WjBeginnMonat : (byte)1;
        // The day limit is taken for the month in the period's year, so 29 February is kept only
        // in leap years.
        var alsTage = DateTime.DaysInMonth(zeitraumVon.Year, monat);
        // An invalid day falls back to 1, not to the last day of the month.
        byte tag = WjBeginnTag >= 1 && WjBeginnTag <= alsTage ? WjBeginnTag : (byte)1;

        var beginn = new DateTime(zeitraumVon.Year, monat, tag);
        // Example: start 1 July with period from 15 March 2024 gives 1 July 2023.
        return beginn <= zeitraumVon.Date ? beginn : beginn.AddYears(-1);
    }

    // --- Aus dem Exportauftrag, nicht vom Profil ---

    /// <summary>Startdatum des Exportzeitraums.</summary>
    public DateTime Von { get; set; }

    /// <summary>Enddatum des Exportzeitraums.</summary>
    public DateTime Bis { get; set; }

    /// <summary>Sachkontenrahmen. Kommt aus dem Exportauftrag, nicht vom Profil.</summary>
    public string Sachkontenrahmen { get; set; } = "";

    public DatevKopfdaten()
    {
    }

    /// <summary>
    /// Times of day are cut from the period dates; a blank currency becomes "EUR" and a missing
    /// chart of accounts becomes empty.
    /// </summary>
    public static DatevKopfdaten AusProfil(DatevProfil profil, DateTime von, DateTime bis, string? sachkontenrahmen)
    {
        ArgumentNullException.ThrowIfNull(profil);

        return new DatevKopfdaten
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
            DateiEncoding = profil.DateiEncoding,
        };
    }

        /// <summary>Belegt <see cref="DatevProfil.DateiEncoding"/>.</summary>
        public string DateiEncoding { get; set; } = "utf-8-bom";
}
