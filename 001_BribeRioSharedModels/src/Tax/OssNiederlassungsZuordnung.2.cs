using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax;

/// <summary>
/// WER die Zeile liefert (§ 18j Abs. 4a UStG, zugelassene Werte 1 bis 3).
/// <para>
/// Nur fuer Satzart 4 und Satzart 5 belegt; fuer andere Satzarten bleiben alle Angaben leer.
/// </para>
/// </summary>
public sealed class OssLiefererAngaben
{
    /// <summary>1, 2 oder 3. Null solange ungeklaert.</summary>
    public int? ArtWarenlieferer { get; init; }

    /// <summary>Niederlassungsmitgliedstaat als BOP-Kurzzeichen (§ 18j Abs. 6, Satzart 4/5).</summary>
    public string? NiederlassungLandBop { get; init; }

    /// <summary>Genau eine von beiden -- nie beide, nie eine erfundene.</summary>
    public string? UstIdNr { get; init; }

    /// <summary>
    /// Filled only when UstIdNr is empty; the assignment never sets both.
    /// </summary>
    public string? Steuernummer { get; init; }

    /// <summary>Fehlercode, falls eine Angabe noetig war und nicht bestimmt werden konnte.</summary>
    public string? Code { get; init; }

    public string? Grund { get; init; }

    /// <summary>True, wenn die Art des Warenlieferers bestimmt wurde.</summary>
    public bool IstBestimmt => ArtWarenlieferer != null;
}

/// <summary>
/// Bildet die Niederlassungsangaben aus der festen Betriebsstaette im Abgangsstaat.
///
/// Regeln (outbound-tax-code-bop-rules.md, Abschnitt 7):
/// <list type="bullet">
/// <item>die feste Betriebsstaette im Abgangsland liefert Art 1 plus BOP-Land und Kennnummer;</item>
/// <item>traegt sie beide Kennnummern zugleich, ist das ein Datenfehler in den Stammdaten;</item>
/// <item>gilt der Marktplatz als Lieferer, wird Art 2 mit dem Abgangsland gemeldet.</item>
/// </list>
/// </summary>
public static class OssNiederlassungsZuordnung
{
    /// <summary>
    /// These codes are public so callers can match on them; their values are persisted in the
    /// result Code field.
    /// </summary>
    public const string CodeKeineNiederlassung = "OSS_NO_ESTABLISHMENT_IN_DISPATCH_COUNTRY";
    public const string CodeKeineKennnummer = "OSS_ESTABLISHMENT_WITHOUT_TAX_ID";
    public const string CodeBeideKennnummern = "OSS_ESTABLISHMENT_BOTH_TAX_IDS";
    public const string CodeKeinAbgangsland = "OSS_NO_DISPATCH_COUNTRY";

    /// <summary>
    /// Ermittelt die Angaben fuer eine Zeile der Satzart <paramref name="satzart"/>.
    /// </summary>
    public static OssLiefererAngaben Ermittle(
        OssSatzart satzart,
        string? abgangslandIso,
        MarketplaceRole marktplatzRolle,
        IEnumerable<VatEstablishment> niederlassungen,
        DateTime stichtag)
    {
        // Only Satzart 4 and 5 carry supplier details; for every other type all fields stay empty
        // and the result is not an error.
        if (satzart != OssSatzart.WarenAusAnderemMitgliedstaat &&
            satzart != OssSatzart.DienstleistungenNiederlassung)
        {
            return new OssLiefererAngaben();
        }

        // A marketplace deemed supplier is handled before the dispatch-country check, so it needs
        // no establishment and carries no tax number.
        if (marktplatzRolle == MarketplaceRole.MarketplaceDeemedSupplier)
        {
            // Lieferer ist der Marktplatz, nicht der Verkaeufer.
            return new OssLiefererAngaben
            {
                ArtWarenlieferer = 2,
                NiederlassungLandBop = BopCountryCode.FromIso(abgangslandIso),
                UstIdNr = null,
                Steuernummer = null,
            };
        }

        string iso = (abgangslandIso ?? string.Empty).Trim().ToUpperInvariant();
        // Anything but a two-letter code after trimming counts as a missing dispatch country.
        if (iso.Length != 2)
        {
            return new OssLiefererAngaben
            {
                Code = CodeKeinAbgangsland,
                Grund = "Ohne Abgangsstaat laesst sich weder die Niederlassung noch die Art des Warenlieferers bestimmen.",
            };
        }

        // Die am Stichtag wirksame Niederlassung im Abgangsstaat; bei mehreren die zuletzt begonnene.
        VatEstablishment? niederlassung = (niederlassungen ?? Enumerable.Empty<VatEstablishment>())
            .Where(e => e != null)
            .Where(e => string.Equals((e.Country ?? string.Empty).Trim(), iso, StringComparison.OrdinalIgnoreCase))
            .Where(e => WirksamAm(e, stichtag))
            .OrderByDescending(e => e.EffectiveFrom ?? DateTime.MinValue)
            .FirstOrDefault();

        // A missing establishment is an error and never falls back to another supplier type.
        if (niederlassung == null)
        {
            return new OssLiefererAngaben
            {
                Code = CodeKeineNiederlassung,
                Grund = $"Fuer {iso} ist keine am {stichtag:dd.MM.yyyy} wirksame feste " +
                        "Niederlassung hinterlegt, und der Marktplatz gilt nicht als Lieferer. " +
                        "Aus dem blossen Fehlen eines Marktplatzes wird keine Niederlassung abgeleitet.",
            };
        }

        string? ustIdNr = Leer2Null(niederlassung.VatId);
        string? steuernummer = Leer2Null(niederlassung.TaxNumber);

        // Both numbers present means contradictory master data; neither number is chosen.
        if (ustIdNr != null && steuernummer != null)
        {
            return new OssLiefererAngaben
            {
                Code = CodeBeideKennnummern,
                Grund = $"Die Niederlassung in {iso} traegt sowohl eine USt-IdNr. als auch eine " +
                        "Steuernummer. Die BOP-Schnittstelle laesst genau eine zu.",
            };
        }

        if (ustIdNr == null && steuernummer == null)
        {
            return new OssLiefererAngaben
            {
                Code = CodeKeineKennnummer,
                Grund = $"Die Niederlassung in {iso} hat weder USt-IdNr. noch Steuernummer. " +
                        "Die BOP-Satzarten 4 und 5 verlangen eine davon.",
            };
        }

        return new OssLiefererAngaben
        {
            ArtWarenlieferer = 1,
            NiederlassungLandBop = BopCountryCode.FromIso(iso),
            UstIdNr = ustIdNr,
            Steuernummer = steuernummer,
        };
    }

    private static bool WirksamAm(VatEstablishment e, DateTime stichtag)
    {
        // Dates compare by calendar day and both bounds are inclusive; a null bound is open.
        DateTime tag = stichtag.Date;
        return (e.EffectiveFrom == null || tag >= e.EffectiveFrom.Value.Date)
            && (e.EffectiveUntil == null || tag <= e.EffectiveUntil.Value.Date);
    }

    /// <summary>
    /// Blank values become null, and kept values are trimmed.
    /// </summary>
    private static string? Leer2Null(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
