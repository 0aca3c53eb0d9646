/*
 * Maps a mail folder name or path to a fixed role by looking up its last path segment in a
 * case-insensitive table of German and English standard folder names. Unknown or empty names
 * become the custom role Eigener. WirdDurchsucht decides from the role whether invoices are
 * searched, and GrundText gives a label for the sent, drafts, trash and spam roles, which are the
 * ones WirdDurchsucht leaves out.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Ordnet Outlooks Standardordner in feste Rollen nach dem eindeutigen letzten
/// Namensabschnitt ein. Die Plattform-Schnittstellen liefern den Namen
/// deutsch (auch lokalisiert) und englisch.
/// </summary>
public static class RadarOrdnerRolle
{
    /// <summary>
    /// Schlüssel ist der letzte Pfadabschnitt. Ein Entwurf enthält eine
    /// noch nicht abgeschickte Antwort und wird ebensowenig wie der Versand
    /// oder Papierkorb als Eingang behandelt.
    /// </summary>
    private static readonly Dictionary<string, RadarOrdnerArt> Bekannt = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inbox"] = RadarOrdnerArt.Posteingang,
        ["posteingang"] = RadarOrdnerArt.Posteingang,

        ["sent"] = RadarOrdnerArt.Gesendet,
        ["sent items"] = RadarOrdnerArt.Gesendet,
        ["sent messages"] = RadarOrdnerArt.Gesendet,
        ["sent mail"] = RadarOrdnerArt.Gesendet,
        ["gesendet"] = RadarOrdnerArt.Gesendet,
        ["gesendete elemente"] = RadarOrdnerArt.Gesendet,
        ["gesendete objekte"] = RadarOrdnerArt.Gesendet,
        ["outbox"] = RadarOrdnerArt.Gesendet,
        ["postausgang"] = RadarOrdnerArt.Gesendet,

        ["drafts"] = RadarOrdnerArt.Entwuerfe,
        ["draft"] = RadarOrdnerArt.Entwuerfe,
        ["entwuerfe"] = RadarOrdnerArt.Entwuerfe,
        ["entwürfe"] = RadarOrdnerArt.Entwuerfe,
        ["entwurf"] = RadarOrdnerArt.Entwuerfe,

        ["trash"] = RadarOrdnerArt.Papierkorb,
        ["deleted"] = RadarOrdnerArt.Papierkorb,
        ["deleted items"] = RadarOrdnerArt.Papierkorb,
        ["deleted messages"] = RadarOrdnerArt.Papierkorb,
        ["papierkorb"] = RadarOrdnerArt.Papierkorb,
        ["geloeschte elemente"] = RadarOrdnerArt.Papierkorb,
        ["gelöschte elemente"] = RadarOrdnerArt.Papierkorb,
        ["gelöschte objekte"] = RadarOrdnerArt.Papierkorb,

        ["junk"] = RadarOrdnerArt.Spam,
        ["junk e-mail"] = RadarOrdnerArt.Spam,
        ["junk email"] = RadarOrdnerArt.Spam,
        ["spam"] = RadarOrdnerArt.Spam,
        ["bulk mail"] = RadarOrdnerArt.Spam,

        ["archive"] = RadarOrdnerArt.Archiv,
        ["archiv"] = RadarOrdnerArt.Archiv
    };

    /// <summary>
    /// Only the last segment counts, e.g. 'Posteingang/Rechnungen' gives 'Rechnungen', which is not
    /// in the table, so a subfolder of the inbox is Eigener rather than Posteingang.
    /// </summary>
    public static RadarOrdnerArt Bestimme(string ordnerName)
    {
        var teil = LetzterTeil(ordnerName);
        return teil.Length == 0
            ? RadarOrdnerArt.Eigener
            : Bekannt.TryGetValue(teil, out var art) ? art : RadarOrdnerArt.Eigener;
    }

    /// <summary>Ob Rechnungen in diesem Ordner gesucht und vorsortiert werden.</summary>
    public static bool WirdDurchsucht(RadarOrdnerArt art)
        => art is RadarOrdnerArt.Posteingang or RadarOrdnerArt.Eigener or RadarOrdnerArt.Archiv;

    /// <summary>
    /// Inbox, custom and archive roles give an empty string.
    /// </summary>
    public static string GrundText(RadarOrdnerArt art) => art switch
    {
        RadarOrdnerArt.Gesendet => "gesendete Post",
        RadarOrdnerArt.Entwuerfe => "Entwürfe",
        RadarOrdnerArt.Papierkorb => "Papierkorb",
        RadarOrdnerArt.Spam => "Spam",
        _ => string.Empty
    };

    private static string LetzterTeil(string pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad)) return string.Empty;
        // Splits on slash, backslash and dot and drops empty pieces, so 'Inbox/' still gives
        // 'Inbox' and 'Inbox.Archive' gives 'Archive'; surrounding spaces are trimmed before
        // lookup.
        var teile = pfad.Split(new[] { '/', '\\', '.' }, StringSplitOptions.RemoveEmptyEntries);
        return teile.Length > 0 ? teile[^1].Trim() : string.Empty;
    }
}
