using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Licensing;

/// <summary>
/// Die Reihenfolge der Tarife: sucht zu Paketfunktionen den jeweils kleinsten
/// Tarif und rechnet Hinweise auf die naechste Stufe aus.
/// </summary>
public static class TarifStufen
{
    /// <summary>Der Einstiegstarif.</summary>
    public const string Starter = "Standard";

    /// <summary>Die Stufe oberhalb des Einstiegstarifs.</summary>
    public const string Professional = "Professional";

    /// <summary>
    /// Tiers are ordered from smallest to largest, and the lookups below return the first match.
    /// Enterprise is not listed, so it is never suggested and IstKaufbarerTarif is false for it.
    /// </summary>
    private static readonly string[] Reihenfolge = { "Rechnung", "Standard", "Professional" };

    /// <summary>
    /// Der kleinste Tarif in der Reihenfolge, der die Plattformfunktion freigibt, oder
    /// null, wenn das bereits der Tarif Rechnung ist oder kein Tarif sie freigibt.
    /// </summary>
    public static string? KleinsterTarifMit(PaketFunktion funktion)
    {
        foreach (string tarif in Reihenfolge)
        {
            if (!PaketFunktionsRegeln.Erlaubt(tarif, funktion))
                continue;
            // Rechnung is the smallest tier, so finding it first yields null and no upgrade hint.
            return tarif == "Rechnung" ? null : tarif;
        }
        return null;
    }

    /// <summary>
    /// Die Stufe, auf die fuer diese Plattformfunktion gewechselt werden muss, oder
    /// null, wenn der Tarif sie bereits hat.
    /// </summary>
    public static string? UpgradeFuer(string? lizenztyp, PaketFunktion funktion) =>
        PaketFunktionsRegeln.Erlaubt(lizenztyp, funktion) ? null : KleinsterTarifMit(funktion);

    /// <summary>Die naechste Stufe mit groesserer Belegdecke, oder null bei einem Tarif ohne Decke.</summary>
    public static string? NaechsterFuerKontingent(string? lizenztyp)
    {
        if (BelegKontingent.JeMonat(lizenztyp) is not int heute)
            return null;
        // This returns the first tier in order whose cap is larger than the current one. Tiers
        // without a cap are skipped.
        foreach (string tarif in Reihenfolge)
            if (BelegKontingent.JeMonat(tarif) is int je && je > heute)
                return tarif;
        return null;
    }

    /// <summary>
    /// The comparison trims the input and ignores case, so "standard " counts as buyable.
    /// </summary>
    public static bool IstKaufbarerTarif(string? lizenztyp) =>
        Array.Exists(Reihenfolge, t => string.Equals(t, lizenztyp?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Der Tarif, dessen freigegebene Funktionen genau der Menge entsprechen. Gibt ein Tarif
    /// alle Funktionen frei, muss zusaetzlich die Belegdecke passen.
    /// </summary>
    public static string? AusPaketfunktionen(IEnumerable<string>? funktionen, int? belegeJeMonat)
    {
        if (funktionen is null)
            return null;
        // Names are trimmed, blanks are dropped and duplicates collapse. Matching against enum
        // names is ordinal and case-sensitive.
        var satz = new HashSet<string>(StringComparer.Ordinal);
        foreach (string funktion in funktionen)
            if (!string.IsNullOrWhiteSpace(funktion))
                satz.Add(funktion.Trim());
        if (satz.Count == 0)
            return null;
        foreach (string tarif in Reihenfolge)
        {
            bool passt = true;
            bool recycelt = false;
            foreach (PaketFunktion f in Enum.GetValues(typeof(PaketFunktion)))
            {
                bool erlaubt = PaketFunktionsRegeln.Erlaubt(tarif, f);
                if (!erlaubt)
                    recycelt = true;
                // Names that are not PaketFunktion values are never checked, so extra unknown
                // names do not prevent a match.
                if (erlaubt != satz.Contains(f.ToString()))
                {
                    passt = false;
                    break;
                }
            }
            // The cap is compared only for a tier that allows every function. Otherwise the
            // function set alone decides.
            if (passt && !(!recycelt && BelegKontingent.JeMonat(tarif) != belegeJeMonat))
                return tarif;
        }
        return null;
    }

    /// <summary>Das Adresswort eines Tarifs: starter fuer Standard, basis fuer Rechnung, sonst der Tarif in Kleinbuchstaben.</summary>
    public static string Adresswort(string? lizenztyp) =>
        string.Equals(lizenztyp?.Trim(), Starter, StringComparison.OrdinalIgnoreCase) ? "starter" :
        string.Equals(lizenztyp?.Trim(), "Rechnung", StringComparison.OrdinalIgnoreCase) ? "basis" :
        (lizenztyp ?? string.Empty).Trim().ToLowerInvariant();
}
