/*
 * Maps a request for one stage of an invoice, with explicit and permanent flags, onto one of six
 * change codes. Bestimme finds the row for that stage, checks MahnVorbereitungLage.ReiheAbgewaehlt
 * on the whole series, and for a missing row asks AktivFuerNeueZeile whether the new row should be
 * automatic or one-time.
 */
namespace BribeRio.SharedModels.Mahnwesen;

public static class MahnVorbereitungAenderung
{
    public const string NeueZeileEinmalig = "neue_zeile_einmalig";

    public const string NeueZeileAutomatik = "neue_zeile_automatik";

    public const string ZeileEinmalig = "zeile_einmalig";

    public const string HaekchenDauerhaftEin = "haekchen_dauerhaft_ein";

    public const string Nichts = "nichts";

    public const string HaekchenAus = "haekchen_aus";

    public static string Bestimme(
        IEnumerable<MahnVorbereitung> zeilenDerRechnung,
        int stufe,
        bool ausdruecklich,
        bool dauerhaft)
    {
        var reihe = (zeilenDerRechnung ?? Enumerable.Empty<MahnVorbereitung>())
            .Where(z => z is not null)
            .ToList();
        var zeile = reihe.FirstOrDefault(z => z.Stufe == stufe);
        var reiheAbgewaehlt = MahnVorbereitungLage.ReiheAbgewaehlt(reihe);

        // On the permanent path an active row needs nothing, and an inactive row is switched back
        // on only when the request is explicit.
        if (dauerhaft)
        {
            if (zeile is not null)
            {
                return zeile.Aktiv
                    ? Nichts
                    : ausdruecklich
                        ? HaekchenDauerhaftEin
                        : HaekchenAus;
            }

            // If there is no row, an implicit request against a deselected series gives
            // HaekchenAus; otherwise the row is switched on permanently.
            return !ausdruecklich && reiheAbgewaehlt
                ? HaekchenAus
                : HaekchenDauerhaftEin;
        }

        if (zeile is not null)
        {
            // A one-time row already counts as effective, as in IstWirksam, so nothing changes.
            if (zeile.Aktiv || zeile.Einmalig)
            {
                return Nichts;
            }

            return ausdruecklich ? ZeileEinmalig : HaekchenAus;
        }

        if (!ausdruecklich && reiheAbgewaehlt)
        {
            return HaekchenAus;
        }

        // Example: stage 2 is active and stage 3 is requested, which gives NeueZeileAutomatik;
        // with no rows at all the result is NeueZeileEinmalig.
        return AktivFuerNeueZeile(reihe) ? NeueZeileAutomatik : NeueZeileEinmalig;
    }

    /// <summary>
    /// True only when a row exists and the highest row is active; an empty or null set gives false.
    /// </summary>
    public static bool AktivFuerNeueZeile(IEnumerable<MahnVorbereitung> zeilenDerRechnung)
    {
        var liste = (zeilenDerRechnung ?? Enumerable.Empty<MahnVorbereitung>())
            .Where(z => z is not null)
            .ToList();
        return liste.Count > 0 && !MahnVorbereitungLage.ReiheAbgewaehlt(liste);
    }
}
