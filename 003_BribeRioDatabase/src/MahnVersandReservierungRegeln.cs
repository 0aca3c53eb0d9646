/*
 * Validates the inputs for reserving the dispatch of a dunning document and classifies an existing
 * reservation row. Einordnen checks in order: already sent, reserved by the caller's own process,
 * released, then a named foreign process being taken over. Ergebnis turns every Lage except Frei
 * into a result, because a free slot is written first. Kurz cuts free text to MaxText characters.
 */
using BribeRio.SharedModels.Mahnwesen;

namespace BribeRio.Database;

internal static class MahnVersandReservierungRegeln
{
    internal const string Tabelle = "mahnbeleg_versand";
    internal const int MaxText = 120;
    internal const int Durchlaeufe = 3;

    /// <summary>
    /// Runs the id and process checks first, then rejects any purpose MahnVersandReservierungZweck
    /// does not know.
    /// </summary>
    internal static void PruefeReservierung(int mahnbelegId, Guid vorgangId, string zweck)
    {
        PruefeVorgang(mahnbelegId, vorgangId);
        if (!MahnVersandReservierungZweck.IstBekannt(zweck))
            throw new ArgumentException("Unbekannter Zweck der Versandreservierung: " + zweck, nameof(zweck));
    }

    internal static void PruefeVorgang(int mahnbelegId, Guid vorgangId)
    {
        if (mahnbelegId <= 0) throw new ArgumentOutOfRangeException(nameof(mahnbelegId));
        if (vorgangId == Guid.Empty)
            throw new ArgumentException("Ein Versandvorgang braucht eine Kennung.", nameof(vorgangId));
    }

    internal static void PruefeVersandzweck(int mahnbelegId, string zweck)
    {
        if (mahnbelegId <= 0) throw new ArgumentOutOfRangeException(nameof(mahnbelegId));
        // Only the exact lowercase values email or post pass this check.
        if (zweck is not ("email" or "post"))
            throw new ArgumentException(
                "Als versendet vermerken nur mit Zweck email oder post: " + zweck,
                nameof(zweck));
    }

    internal static Lage Einordnen(
        MahnVersandReservierung stand,
        Guid vorgangId,
        Guid? uebernimmVorgang)
    {
        if (stand.IstVersendet) return Lage.Versendet;
        if (stand.IstReserviert && stand.VorgangId == vorgangId) return Lage.Eigene;
        if (stand.IstFreigegeben) return Lage.Frei;
        // A reservation held by another process counts as free only when the caller names exactly
        // that non-empty process id to take over.
        if (stand.IstReserviert && uebernimmVorgang is { } belegt && belegt != Guid.Empty
            && stand.VorgangId == belegt)
            return Lage.Frei;
        return Lage.Belegt;
    }

    internal static MahnVersandReservierungErgebnis Ergebnis(
        Lage lage,
        MahnVersandReservierung stand) => lage switch
    {
        Lage.Eigene => new(MahnVersandReservierungArt.Erhalten, stand),
        Lage.Versendet => new(MahnVersandReservierungArt.SchonVersendet, stand),
        Lage.Belegt => new(MahnVersandReservierungArt.Belegt, stand),
        _ => throw new ArgumentOutOfRangeException(nameof(lage), lage, "Eine freie Reservierung wird erst geschrieben.")
    };

    internal static string? Kurz(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // For example, 150 characters left after trimming are cut to the first 120, while null or
        // blank text yields null.
        return trimmed.Length <= MaxText ? trimmed : trimmed[..MaxText];
    }

    internal enum Lage
    {
        Eigene,
        Frei,
        Belegt,
        Versendet
    }
}
