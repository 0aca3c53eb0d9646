using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// Bestimmt die Niederlassung und die Art des Warenlieferers.
///
/// Zwei getrennte Sachverhalte, die zusammen im Satz angegeben werden:
///  - Niederlassung_Land: der Abgangsstaat der Leistung,
///  - Art_Warenlieferer: ob der Unternehmer die Leistung als Lieferer
///    dorthin bewegt.
///
/// Nur die Satzarten "Waren aus anderem Mitgliedstaat" und "Dienstleistungen
/// aus Niederlassung" tragen diese Angaben; fuer alle anderen bleibt das
/// Ergebnis leer.
///
/// Marktplatzfaelle sind eindeutig: Deemed-Supplier-Leistungen haben keine
/// Kennnummer einer Niederlassung und Art_Warenlieferer = 2.
///
/// Nicht-Marktplatzfaelle: Ist keine am Stichtag wirksame Niederlassung im
/// Abgangsstaat hinterlegt, stoppt die Erzeugung mit einem Fehlercode. Aus dem
/// Fehlen eines Marktplatzes wird keine Niederlassung abgeleitet, und in die
/// Datei darf kein halbfertiger Satz.
///
/// Der Satz traegt eine USt-IdNr. ODER eine Steuernummer. Ist nur eines
/// hinterlegt, wird es eingesetzt; sind beide oder keines hinterlegt, stoppt
/// die Erzeugung - die Schnittstelle laesst genau eines zu, und geraten wird
/// nicht.
/// </summary>
public static class OssNiederlassungsZuordnung
{
    /// <summary>
    /// Returned as Code values with empty result fields. Callers should branch on Code, not on the
    /// message text in Grund.
    /// </summary>
    public const string CodeKeineNiederlassung = "OSS_NO_ESTABLISHMENT_IN_DISPATCH_COUNTRY";
    public const string CodeKeineKennnummer = "OSS_ESTABLISHMENT_WITHOUT_TAX_ID";
    public const string CodeBeideKennnummern = "OSS_ESTABLISHMENT_BOTH_TAX_IDS";
    public const string CodeKeinAbgangsland = "OSS_NO_DISPATCH_COUNTRY";

    public static OssLiefererAngaben Ermittle(
        OssSatzart satzart,
        string? abgangslandIso,
        MarketplaceRole marktplatzRolle,
        IEnumerable<VatEstablishment> niederlassungen,
        DateTime stichtag)
    {
        // Other record kinds get an empty result with no Code. That is not an error; the record
        // simply carries no establishment data.
        if (satzart != OssSatzart.WarenAusAnderemMitgliedstaat
            && satzart != OssSatzart.DienstleistungenNiederlassung)
        {
            return new OssLiefererAngaben();
        }

        // Runs before the dispatch-country check, so abgangslandIso is passed on untrimmed and
        // unvalidated, including null or blank.
        if (marktplatzRolle == MarketplaceRole.MarketplaceDeemedSupplier)
        {
            return new OssLiefererAngaben
            {
                ArtWarenlieferer = 2,
                NiederlassungLandBop = BopCountryCode.FromIso(abgangslandIso),
                // Per Definition von den Leistungen des Marktplatzfalls getrennt
                UstIdNr = null,
                Steuernummer = null,
            };
        }

        // Trimmed and upper-cased: " de " becomes "DE". Null, blank or any length other than two
        // (e.g. "DEU") yields CodeKeinAbgangsland.
        var iso = (abgangslandIso ?? string.Empty).Trim().ToUpperInvariant();
        if (iso.Length != 2)
        {
            return new OssLiefererAngaben
            {
                Code = CodeKeinAbgangsland,
                Grund = "Ohne Abgangsstaat laesst sich weder die Niederlassung noch die "
                       + "Art des Warenlieferers bestimmen.",
            };
        }

        // A null list counts as empty and null entries are skipped. Country matching trims and
        // ignores case. If several establishments are effective, the latest EffectiveFrom wins; an
        // open start sorts as MinValue and loses. Ties keep input order.
        var niederlassung = (niederlassungen ?? Enumerable.Empty<VatEstablishment>())
            .Where(e => e != null)
            .Where(e => string.Equals((e.Country ?? string.Empty).Trim(), iso, StringComparison.OrdinalIgnoreCase))
            .Where(e => WirksamAm(e, stichtag))
            .OrderByDescending(e => e.EffectiveFrom ?? DateTime.MinValue)
            .FirstOrDefault();

        if (niederlassung == null)
        {
            return new OssLiefererAngaben
            {
                Code = CodeKeineNiederlassung,
                Grund = $"Fuer {iso} ist keine am {stichtag:dd.MM.yyyy} wirksame feste "
                       + "Niederlassung hinterlegt, und der Marktplatz gilt nicht als "
                       + "Lieferer. Aus dem blossen Fehlen eines Marktplatzes wird keine "
                       + "Niederlassung abgeleitet.",
            };
        }

        // Whitespace-only values count as missing; other values are stored trimmed.
        var indirekt = Leer2Null(niederlassung.VatId);
        var direkt = Leer2Null(niederlassung.TaxNumber);

        if (indirekt != null && direkt != null)
        {
            return new OssLiefererAngaben
            {
                Code = CodeBeideKennnummern,
                Grund = "Die Niederlassung in " + iso + " traegt sowohl eine USt-IdNr. als "
                       + "auch eine Steuernummer. Die BOP-Schnittstelle laesst genau eine zu.",
            };
        }

        if (indirekt == null && direkt == null)
        {
            return new OssLiefererAngaben
            {
                Code = CodeKeineKennnummer,
                Grund = "Die Niederlassung in " + iso + " hat weder USt-IdNr. noch "
                       + "Steuernummer. Die BOP-Satzarten 4 und 5 verlangen eine davon.",
            };
        }

        // Exactly one of the two is non-null here; the other stays null in the record.
        return new OssLiefererAngaben
        {
            ArtWarenlieferer = 1,
            NiederlassungLandBop = BopCountryCode.FromIso(iso),
            UstIdNr = indirekt,
            Steuernummer = direkt,
        };
    }

    /// <summary>
    /// Ist die Niederlassung am Stichtag wirksam? Beginn und Ende zaehlen
    /// jeweils einschliesslich; fehlt eine Grenze, gilt sie als offen.
    /// </summary>
    private static bool WirksamAm(VatEstablishment e, DateTime stichtag)
    {
        // Only the date is compared. An establishment whose EffectiveUntil is the cutoff date
        // still counts for that whole day, whatever the time.
        var tag = stichtag.Date;

        if (e.EffectiveFrom.HasValue && tag < e.EffectiveFrom.Value.Date)
        {
            return false;
        }

        if (e.EffectiveUntil.HasValue && tag > e.EffectiveUntil.Value.Date)
        {
            return false;
        }

        return true;
    }

    private static string? Leer2Null(string? s)
    {
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
