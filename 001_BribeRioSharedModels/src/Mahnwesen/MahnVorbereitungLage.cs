/*
 * Turns a dunning row into a state code and picks the row that decides for an invoice. Von checks
 * dispatch running, stop and sent before IstWirksam, so these states show even on inactive rows.
 * Massgeblich and ReiheAbgewaehlt both sort by stage, then Id, descending, so the newest row at
 * the highest stage comes first.
 */
namespace BribeRio.SharedModels.Mahnwesen;

public static class MahnVorbereitungLage
{
    public const string Geplant = "geplant";

    public const string ZurPruefung = "zur_pruefung";

    public const string Spaeter = "spaeter";

    public const string VersandUnklar = "versand_unklar";

    public const string Versendet = "versendet";

    public const string Erledigt = "erledigt";

    public const string Mahnstopp = "mahnstopp";

    public const string MahnstoppVermerkOffen = "mahnstopp_vermerk_offen";

    public const string Aus = "aus";

    public static string Von(MahnVorbereitung zeile, DateTime heute)
    {
        if (zeile is null)
        {
            throw new ArgumentNullException(nameof(zeile));
        }

        switch (zeile.Status)
        {
            case MahnVorbereitungStatus.VersandLaeuft:
                return VersandUnklar;
            case MahnVorbereitungStatus.Mahnstopp:
                // Only a stop whose Grund matches the MahnstoppVermerkOffen text exactly (ordinal
                // comparison) gets its own code.
                return string.Equals(
                    zeile.Grund,
                    MahnstoppVermerkOffen,
                    StringComparison.Ordinal)
                    ? MahnstoppVermerkOffen
                    : Mahnstopp;
            case MahnVorbereitungStatus.Versendet:
                return Versendet;
        }

        if (!IstWirksam(zeile))
        {
            return Aus;
        }

        switch (zeile.Status)
        {
            case MahnVorbereitungStatus.ZurPruefung:
                // Only dates are compared: SpaeterBis set to today gives ZurPruefung, and set to
                // tomorrow gives Spaeter.
                return zeile.SpaeterBis is { } bis && bis.Date > heute.Date
                    ? Spaeter
                    : ZurPruefung;
            case MahnVorbereitungStatus.Geplant:
                return Geplant;
            case MahnVorbereitungStatus.Erledigt:
                return Erledigt;
            default:
                return Aus;
        }
    }

    /// <summary>
    /// True for ZurPruefung, Spaeter and VersandUnklar, and false for any other string.
    /// </summary>
    public static bool WartetAufMensch(string lage)
        => lage == ZurPruefung || lage == Spaeter || lage == VersandUnklar;

    public static bool IstWirksam(MahnVorbereitung zeile)
        => zeile is not null && (zeile.Aktiv || zeile.Einmalig);

    public static MahnVorbereitung? Massgeblich(IEnumerable<MahnVorbereitung> zeilenDerRechnung)
    {
        var reihe = (zeilenDerRechnung ?? Enumerable.Empty<MahnVorbereitung>())
            .Where(z => z is not null)
            .OrderByDescending(z => z.Stufe)
            .ThenByDescending(z => z.Id)
            .ToList();

        // A row with dispatch running wins over all others, even one at a lower stage.
        var versand = reihe.FirstOrDefault(z => z.Status == MahnVorbereitungStatus.VersandLaeuft);
        if (versand is not null)
        {
            return versand;
        }

        // Otherwise the highest effective row in review, else the highest row of all; empty input
        // gives null.
        return reihe.FirstOrDefault(z => IstWirksam(z) && z.Status == MahnVorbereitungStatus.ZurPruefung)
            ?? reihe.FirstOrDefault();
    }

    /// <summary>
    /// Example: stage 2 inactive and stage 1 active gives true; only the top row counts.
    /// </summary>
    public static bool ReiheAbgewaehlt(IEnumerable<MahnVorbereitung> zeilenDerRechnung)
    {
        var hoechste = (zeilenDerRechnung ?? Enumerable.Empty<MahnVorbereitung>())
            .Where(z => z is not null)
            .OrderByDescending(z => z.Stufe)
            .ThenByDescending(z => z.Id)
            .FirstOrDefault();

        return hoechste is not null && !hoechste.Aktiv;
    }
}
