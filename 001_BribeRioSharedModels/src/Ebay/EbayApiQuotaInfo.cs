using System;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Das Kontingent eines eBay-API-Aufrufs.
/// </summary>
public sealed class EbayApiQuotaInfo
{
    /// <summary>Bezeichnung der eBay-API, z. B. "Browse API"</summary>
    public string ApiName { get; set; } = "";

    /// <summary>Welche Ressource abgefragt wurde, z. B. "item_summary/search"</summary>
    public string Ressource { get; set; } = "";

    public int Limit { get; set; }
    public int Verbraucht { get; set; }
    public int Verbleibend { get; set; }

    /// <summary>Wann das Kontingent zurückgesetzt wird</summary>
    public DateTime? ZuruecksetzungAm { get; set; }

    public DateTime AbgefragtAm { get; set; } = DateTime.Now;

    /// <summary>Limit 0 = Kontingent unbekannt</summary>
    public bool IstBekannt => Limit > 0;

    /// <summary>0 bis 100</summary>
    public double AusgelastetProzent => Limit > 0
        ? Math.Round(100.0 * Verbraucht / Limit, 1)
        : 0;

    /// <summary>Zeile für die Ergebnisanzeige</summary>
    public string KurzText
    {
        get
        {
            // An unknown quota, meaning a limit of 0 or less, never shows any counts.
            if (!IstBekannt) return "Kontingent unbekannt";

            string basis = $"{Verbleibend:N0} von {Limit:N0} Aufrufen frei";
            // Only the clock time of the reset is shown, without a date.
            return ZuruecksetzungAm is { } z
                ? basis + $", zurückgesetzt {z:HH:mm}"
                : basis;
        }
    }
}
