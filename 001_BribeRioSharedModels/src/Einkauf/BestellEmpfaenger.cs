using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Einkauf;

/// <summary>
/// Bildet Lieferanten als Empfänger von Bestellbelegen ab.
/// </summary>
public static class BestellEmpfaenger
{
    /// <summary>
    /// Firmen bekommen die Anrede "Firma"; der Name steht in <b>Nachname</b>.
    /// </summary>
    public const string FirmenAnrede = "Firma";

    /// <summary>Dokumenttyp einer Lieferantenbestellung.</summary>
    public const string BelegTyp = "Bestellung";

    /// <summary>Der darstellbare Name eines Lieferanten.</summary>
    public static string NameVon(Lieferant lieferant) => (lieferant?.DisplayName ?? "").Trim();

    /// <summary>Leitet den Beleg-Empfänger ab.</summary>
    public static Kunde AlsBelegEmpfaenger(Lieferant lieferant)
    {
        // A missing supplier yields no recipient, so callers must handle null.
        if (lieferant == null)
        {
            return null;
        }

        // Street and house number are trimmed and joined by one space, with blank parts dropped: "
        // Weg ", "7" gives "Weg 7"; a house number alone gives "7".
        var strasse = string.Join(
            " ",
            new[] { lieferant.Strasse?.Trim(), lieferant.Hausnummer?.Trim() }.Where(t => !string.IsNullOrWhiteSpace(t)));

        // The company name goes into Nachname, matching FirmenAnrede. Null supplier fields become
        // "", so the recipient carries no null text fields.
        return new Kunde
        {
            ID = 0,
            FirmaID = lieferant.FirmaId,
            Anrede = FirmenAnrede,
            Vorname = "",
            Nachname = NameVon(lieferant),
            FirmaNameZusatz = lieferant.FirmanameZusatz ?? "",
            Ansprechpartner = lieferant.Ansprechpartner ?? "",
            Strasse = strasse,
            PLZ = lieferant.Plz ?? "",
            Ort = lieferant.Ort ?? "",
            Land = lieferant.Land ?? "",
            Email = lieferant.Email ?? "",
            Telefonnumer1 = lieferant.Telefon ?? "",
            Telefonnumer2 = lieferant.Mobil ?? "",
            Internet = lieferant.Webseite ?? "",
            UstIdNr = lieferant.UStId ?? "",
            Steuernummer = lieferant.SteuerNr ?? "",
            KundenNr = "",
        };
    }

    /// <summary>
    /// Belege, die nur den Lieferantennamen tragen, bekommen einen Empfänger
    /// allein aus diesem Namen.
    /// </summary>
    public static Kunde AusBelegName(string lieferantName)
    {
        // Blank names give null rather than a recipient with an empty name.
        if (string.IsNullOrWhiteSpace(lieferantName))
        {
            return null;
        }

        // Only the name is set; all other fields keep the Kunde defaults.
        return new Kunde
        {
            ID = 0,
            Anrede = FirmenAnrede,
            Vorname = "",
            Nachname = lieferantName.Trim(),
            KundenNr = "",
        };
    }

    /// <summary>
    /// Trägt den Lieferanten in das Dokument ein und löst die Kundenzuordnung.
    /// </summary>
    public static void AufBeleg(Dokument dokument, Lieferant lieferant)
    {
        // A supplier that is null or has an Id of 0 or less leaves the document untouched.
        if (dokument == null || lieferant?.Id is not > 0)
        {
            return;
        }

        // Clearing KundeId is required for IstLieferantenBestellung, which rejects any KundeId
        // above 0.
        dokument.KundeId = null;
        dokument.LieferantId = lieferant.Id;
        dokument.LieferantName = NameVon(lieferant);
    }

    /// <summary>
    /// Eine Lieferantenbestellung ist ein Dokument vom Typ "Bestellung" mit
    /// Lieferant und ohne Kunde.
    /// </summary>
    public static bool IstLieferantenBestellung(Dokument dokument)
    {
        // The type is trimmed and compared case-insensitively. A KundeId of null, 0 or a negative
        // value all count as no customer.
        return dokument != null
            && string.Equals(dokument.DokumentTyp?.Trim(), BelegTyp, StringComparison.OrdinalIgnoreCase)
            && dokument.LieferantId is > 0
            && dokument.KundeId is not > 0;
    }

    /// <summary>
    /// Sucht aktive Lieferanten, bei denen jedes Suchwort in einem der Felder
    /// vorkommt; Namen, die mit dem ersten Wort beginnen, stehen vorne.
    /// </summary>
    public static IReadOnlyList<Lieferant> Suche(IEnumerable<Lieferant> lieferanten, string text, int hoechstens = 20)
    {
        // Splits on any whitespace, so "  berg  nord " gives two words. Empty or blank text
        // returns an empty list, not all suppliers.
        var woerter = (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim())
            .Where(w => w.Length > 0)
            .ToList();
        if (lieferanten == null || woerter.Count == 0)
        {
            return Array.Empty<Lieferant>();
        }

        // Every word must occur in at least one field. Only the first word affects ranking, and
        // only against the display name. A hoechstens below 1 still returns one hit.
        return lieferanten
            .Where(l => l != null && l.IsAktiv)
            .Where(l => woerter.All(w => Felder(l).Any(f => Enthaelt(f, w))))
            .OrderBy(l => Beginnt(NameVon(l), woerter[0]) ? 0 : 1)
            .ThenBy(l => NameVon(l), StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Max(1, hoechstens))
            .ToList();
    }

    /// <summary>
    /// DisplayName is not searched here; it is used only for ranking and sorting.
    /// </summary>
    private static IEnumerable<string> Felder(Lieferant l)
    {
        yield return l.Firmaname;
        yield return l.Name;
        yield return l.LieferantenNr;
        yield return l.Ort;
        yield return l.Plz;
        yield return l.Email;
        yield return l.Ansprechpartner;
    }

    /// <summary>
    /// Null or empty fields never match.
    /// </summary>
    private static bool Enthaelt(string feld, string wort) =>
        !string.IsNullOrEmpty(feld) && feld.IndexOf(wort, StringComparison.CurrentCultureIgnoreCase) >= 0;

    private static bool Beginnt(string feld, string wort) =>
        !string.IsNullOrEmpty(feld) && feld.StartsWith(wort, StringComparison.CurrentCultureIgnoreCase);
}
