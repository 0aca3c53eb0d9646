using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Abrechnung;

/// <summary>
/// Ein Soll der Abrechnungsplanung: eine Rechnungsposition – im Baugewerbe
/// zumeist eine Abschlagsrechnung – entweder in freigestellter Höhe oder nach
/// Leistungsfortschritt. Die Zeile trägt die Nummer der Rechnung, die aus ihr
/// entsteht: der Plan ist das Soll, die Rechnung der Anteil daran.
/// </summary>
public sealed class AbschlagsPlanPosition
{
    public int Nr { get; set; }

    /// <summary>
    /// Ob die Position nach Prozent oder als freier Betrag geführt wird.
    /// </summary>
    public AbschlagsPlanTyp Typ { get; set; }

    public string Bezeichnung { get; set; } = string.Empty;

    public decimal Prozent { get; set; }

    public decimal Betrag { get; set; }

    public DateTime? Faelligkeit { get; set; }

    /// <summary>Fälligkeit als Kalendertag – die Regeln rechnen ohne Tageszeit.</summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTime? FaelligAm
    {
        // Only reading goes through PostgrestKalendertag.Lesen. The setter stores the value as
        // given into Faelligkeit.
        get => PostgrestKalendertag.Lesen(Faelligkeit);
        set => Faelligkeit = value;
    }

    /// <summary>Erzeugte Rechnung; die Nummer ist dann gesperrt.</summary>
    public int? ErzeugteRechnungDokumentId { get; set; }
}

/// <summary>
/// Der Zahlungsplan eines Auftrags als EIGENER Wert, geführt an seinem
/// Basisdokument ([551]/[514], C3).
/// </summary>
public sealed class AbschlagsPlan
{
    public int BasisDokumentId { get; set; }

    public List<AbschlagsPlanPosition> Positionen { get; set; } = new();

    /// <summary>
    /// Version des gespeicherten Planes.
    /// </summary>
    public int Version { get; set; } = 1;
}

/// <summary>
/// Ein Hinweis aus der Planregel; die Zeile nennt das Feld, nicht nur die Nummer.
/// </summary>
public sealed record AbschlagsPlanBefund(AbschlagsPlanBefundArt Art, int PositionNr, decimal Wert = 0m);

/// <summary>
/// Die Regeln für den Abschlagsplan als Wert ([537] MEMORY.md).
/// </summary>
public static class AbschlagsPlanRegel
{
    /// <summary>
    /// Was gegen den Plan spricht; leer bei einem tauglichen Plan.
    /// </summary>
    /// <param name="basisBrutto">
    /// Summe der Positionen des Basisauftrags – ohne belastbaren Wert zählen
    /// feste Beträge nicht in die 100-%-Prüfung (ein Mehrbetrag wird nicht erraten).
    /// </param>
    /// <param name="gespeichert">
    /// Der zuletzt gespeicherte Plan, soweit er an einer Abrechnung hängt –
    /// was er als erzeugt führt, darf sich am Tisch nicht verändert haben.
    /// </param>
    public static List<AbschlagsPlanBefund> Pruefe(
        IEnumerable<AbschlagsPlanPosition> positionen,
        decimal? basisBrutto,
        IEnumerable<AbschlagsPlanPosition>? gespeichert = null)
    {
        var befunde = new List<AbschlagsPlanBefund>();
        // A null list and null entries are skipped, so they produce no findings.
        var liste = (positionen ?? Enumerable.Empty<AbschlagsPlanPosition>())
            .Where(p => p != null)
            .Select(p => p!)
            .ToList();

        decimal prozente = 0m;
        foreach (var p in liste)
        {
            // A position with an out-of-range value is reported once and left out of the plan
            // total.
            if (p.Prozent < 0m || p.Prozent > 100m || p.Betrag < 0m)
            {
                befunde.Add(new AbschlagsPlanBefund(AbschlagsPlanBefundArt.UngueltigerWert, p.Nr));
                continue;
            }
            // A row counts as a percentage either by its type or because it has a percentage but
            // no amount. For example, an amount-typed row with amount 0 and 20 % adds 20 points. A
            // fixed amount counts only against a positive basis: 5000 on a basis of 20000 adds 25
            // points. Without a basis it is ignored.
            if (p.Typ == AbschlagsPlanTyp.Prozent || (p.Betrag <= 0m && p.Prozent > 0m))
            {
                if (p.Prozent <= 0m)
                {
                    befunde.Add(new AbschlagsPlanBefund(AbschlagsPlanBefundArt.OhneBetrag, p.Nr));
                }
                prozente += p.Prozent;
            }
            else if (p.Betrag <= 0m)
            {
                // ein Soll-Betrag ohne Höhe
                befunde.Add(new AbschlagsPlanBefund(AbschlagsPlanBefundArt.OhneBetrag, p.Nr));
            }
            else if (basisBrutto is { } basis && basis > 0m)
            {
                // ein betragbasierter Soll-Eintrag zählt mit seinem Anteil an
                // der Basis mit: Prozente + feste Beträge in derselben Plansumme
                // ([586], Z.1).
                prozente += p.Betrag / basis * 100m;
            }
        }

        // Etwas mehr als 100 % ist Überziehung; bis zur Toleranz steht die Plansumme.
        if (prozente > 100m + Toleranz)
        {
            // Position 0 marks a finding about the whole plan, and the value carries the total
            // rounded to two places. A total of 100.004 % passes, while 100.02 % is reported.
            befunde.Add(new AbschlagsPlanBefund(AbschlagsPlanBefundArt.UeberDerAuftragssumme, 0, decimal.Round(prozente, 2, MidpointRounding.AwayFromZero)));
        }

        // Only saved rows with an invoice id above 0 are checked. Matching is by invoice id and
        // not by row number, so renumbering is not reported. A change to Bezeichnung or the due
        // date is not reported either.
        foreach (var alt in (gespeichert ?? Enumerable.Empty<AbschlagsPlanPosition>()).Where(a => a != null && a.ErzeugteRechnungDokumentId is > 0))
        {
            var jetzt = liste.FirstOrDefault(p => p.ErzeugteRechnungDokumentId == alt.ErzeugteRechnungDokumentId);
            if (jetzt == null || jetzt.Prozent != alt.Prozent || jetzt.Betrag != alt.Betrag || jetzt.Typ != alt.Typ)
            {
                // A row that was removed is reported as well, and the finding's value carries the
                // invoice id.
                befunde.Add(new AbschlagsPlanBefund(AbschlagsPlanBefundArt.AbgerechnetGeaendert, alt.Nr, alt.ErzeugteRechnungDokumentId!.Value));
            }
        }
        return befunde;
    }

    /// <summary>Toleranz für die Überziehung in Prozentpunkten (0,01).</summary>
    private const decimal Toleranz = 0.01m;
}
