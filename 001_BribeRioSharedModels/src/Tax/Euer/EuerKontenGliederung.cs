/*
 * Classifies account assignments into EÜR expense fields and asset or GWG checks purely by looking
 * up the trimmed account number in per-chart tables. Enthaelt and AusgabenFeld consult only the
 * table for the assignment's own chart, while NenntAnlageOderGwgKonto searches every chart.
 * Numbers compare ordinally, so leading zeros and the exact digits matter.
 */
using System.Collections.Generic;
using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Ordnet Belegkontierungen in EÜR-Zeilen ein – ausschliesslich aus der Kontonummer.
///
/// Die Belegkontierung traegt kein Einordnungsmerkmal; was zaehlt, ist allein die Nummer des
/// gewaehlten Kontenrahmens. Die Tabellen nennen je Kontenrahmen getrennt, welches Konto wohin
/// gehoert.
/// </summary>
public static class EuerKontenGliederung
{
    /// <summary>SKR04/SKR03: Wareneinkauf.</summary>
    private static readonly IReadOnlyDictionary<Kontenrahmen, HashSet<string>> Waren =
        new Dictionary<Kontenrahmen, HashSet<string>>
        {
            [Kontenrahmen.SKR04] = new HashSet<string>(System.StringComparer.Ordinal)
                { "5200", "5349", "5400", "5800" },
            [Kontenrahmen.SKR03] = new HashSet<string>(System.StringComparer.Ordinal)
                { "3200", },
        };

    /// <summary>SKR04: Fremdleistungen. Fuer SKR03 ist kein Konto hinterlegt.</summary>
    private static readonly IReadOnlyDictionary<Kontenrahmen, HashSet<string>> Fremdleistungen =
        new Dictionary<Kontenrahmen, HashSet<string>>
        {
            [Kontenrahmen.SKR04] = new HashSet<string>(System.StringComparer.Ordinal) { "5900", },
            [Kontenrahmen.SKR03] = new HashSet<string>(System.StringComparer.Ordinal),
        };

    /// <summary>Anlagenkonten je Kontenrahmen.</summary>
    private static readonly IReadOnlyDictionary<Kontenrahmen, HashSet<string>> Anlage =
        new Dictionary<Kontenrahmen, HashSet<string>>
        {
            [Kontenrahmen.SKR04] = new HashSet<string>(System.StringComparer.Ordinal)
                { "0135", "0500", "0640", "0650", "0690", },
            [Kontenrahmen.SKR03] = new HashSet<string>(System.StringComparer.Ordinal)
                { "0027", "0044", "0300", "0420", "0430", "0490", },
        };

    /// <summary>SKR04: 6260 Sofortabschreibung GWG; SKR03: 4855.</summary>
    private static readonly IReadOnlyDictionary<Kontenrahmen, HashSet<string>> Gwg =
        new Dictionary<Kontenrahmen, HashSet<string>>
        {
            [Kontenrahmen.SKR04] = new HashSet<string>(System.StringComparer.Ordinal) { "6260", },
            [Kontenrahmen.SKR03] = new HashSet<string>(System.StringComparer.Ordinal) { "4855", },
        };

    public static bool IstAnlagekonto(BelegKontierung kontierung)
        => Enthaelt(Anlage, kontierung);

    public static bool IstGwgKonto(BelegKontierung kontierung)
        => Enthaelt(Gwg, kontierung);

    /// <summary>
    /// Nennt ein nummerngenaues Anlagenkonto oder ein GWG-Konto – über alle Rahmen hinweg.
    /// </summary>
    public static bool NenntAnlageOderGwgKonto(string? nummer)
    {
        // Null, empty or whitespace input names no account.
        if (string.IsNullOrWhiteSpace(nummer))
        {
            return false;
        }
        var kurz = nummer.Trim();
        // No chart is given here, so both charts are searched: "4855" returns true even if the
        // caller works in SKR04.
        foreach (var tabelle in new[] { Anlage, Gwg })
        {
            foreach (var konten in tabelle.Values)
            {
                if (konten.Contains(kurz))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns false for a null assignment, a blank number, or a chart with no table entry. The
    /// number is trimmed first, so "0500 " matches under SKR04 but "500" does not.
    /// </summary>
    private static bool Enthaelt(IReadOnlyDictionary<Kontenrahmen, HashSet<string>> tabelle, BelegKontierung? kontierung)
        => kontierung != null
            && !string.IsNullOrWhiteSpace(kontierung.Nummer)
            && tabelle.TryGetValue(kontierung.Rahmen, out var konten)
            && konten.Contains(kontierung.Nummer.Trim());

    /// <summary>
    /// An assignment without a number falls to other operating expenses.
    /// </summary>
    public static EuerFieldKey AusgabenFeld(BelegKontierung? kontierung)
    {
        if (kontierung == null || string.IsNullOrWhiteSpace(kontierung.Nummer))
        {
            return EuerFieldKey.OtherOperatingExpense;
        }

        var nummer = kontierung.Nummer.Trim();

        // Goods are checked before external services, so a number listed in both tables would
        // count as goods.
        if (Waren.TryGetValue(kontierung.Rahmen, out var waren) && waren.Contains(nummer))
        {
            return EuerFieldKey.GoodsAndMaterials;
        }
        // The SKR03 set is empty, so SKR03 assignments never reach PurchasedServices; a chart
        // missing from either table also falls through.
        if (Fremdleistungen.TryGetValue(kontierung.Rahmen, out var fremd) && fremd.Contains(nummer))
        {
            return EuerFieldKey.PurchasedServices;
        }
        // Asset and GWG accounts are not treated separately here and also land in this field; for
        // example, SKR04 "0650" returns OtherOperatingExpense.
        return EuerFieldKey.OtherOperatingExpense;
    }
}
