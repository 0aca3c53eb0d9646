using System;

namespace BribeRio.SharedModels.Ebay;

/// <summary>
/// Eine Alarmmeldung zu einem Angebot aus einem Suchprofil.
/// </summary>
public class EbayAlert
{
    public int Id { get; set; }
    public EbayAlertTyp Typ { get; set; }
    public string ProfilName { get; set; } = "";
    public string ArtikelId { get; set; } = "";
    public string Titel { get; set; } = "";
    public string BildUrl { get; set; } = "";
    public string ItemUrl { get; set; } = "";
    public decimal? PreisJetzt { get; set; }
    public decimal? PreisVorher { get; set; }
    public decimal? ErwarteteMarge { get; set; }
    public int? Score { get; set; }
    public DateTime ErstelltAm { get; set; }
    public bool Gelesen { get; set; }
}

/// <summary>
/// Regeln, wann ein Angebot gemeldet wird. Reine Regelprüfung ohne Datenbankanbindung.
/// </summary>
public static class EbayAlertRegeln
{
    /// <summary>Angebote, die diese Schwelle erreichen oder übertreffen, werden gemeldet.</summary>
    public const int TopDealMindestScore = 75;

    /// <summary>Nur bei ausreichender Datenlage melden, sonst entstehen Falschmeldungen aus Schätzwerten.</summary>
    public const int TopDealMindestConfidence = 70;

    /// <summary>Ab dieser Score-Steigerung wird erneut benachrichtigt.</summary>
    public const int ScoreSprungFuerNeueMeldung = 15;

    /// <summary>Was ist ein meldewürdiger Top-Deal? Reine Regelprüfung.</summary>
    public static bool IstTopDeal(
        int score, decimal gesamtPreis, decimal? erwarteteMarge,
        decimal? maxEinkaufspreis, decimal? mindestmarge,
        bool bereitsGemeldet)
    {
        // An offer that was already reported is never reported again here, whatever its score.
        if (bereitsGemeldet) return false;
        if (score < TopDealMindestScore) return false;
        if (maxEinkaufspreis.HasValue && gesamtPreis > maxEinkaufspreis.Value) return false;
        // Once a minimum margin is set, an unknown expected margin fails the check. A missing
        // maximum purchase price or minimum margin skips that check.
        if (mindestmarge.HasValue && (!erwarteteMarge.HasValue || erwarteteMarge.Value < mindestmarge.Value)) return false;
        return true;
    }

    /// <summary>Preissturz: 15 % unter dem letzten bekannten Preis oder mehr.</summary>
    public const decimal PreissturzSchwelle = 0.15m;

    /// <summary>
    /// Needs a previous price above zero. Example: with 100 before, the new price must be 85 or
    /// less.
    /// </summary>
    public static bool IstPreissturz(decimal neuerPreis, decimal? vorherPreis)
        => vorherPreis is > 0 && neuerPreis <= vorherPreis.Value * (1 - PreissturzSchwelle);

    /// <summary>Preissprung für eine erneute Meldung einer bereits bekannten Anzeige.</summary>
    public const decimal PreissprungFuerNeueMeldung = 0.10m;

    /// <summary>
    /// Top-Deal mit ausreichender Datenlage: Score, Vertrauen, Preisgrenze und Mindestmarge müssen passen.
    /// </summary>
    public static bool IstMeldbarerTopDeal(int score, int confidence, decimal gesamtPreis,
        decimal? erwarteteMarge, decimal? maxEinkaufspreis, decimal? mindestmarge)
    {
        // Unlike IstTopDeal, this takes no already-reported flag. It also adds the confidence
        // floor of 70.
        if (score < TopDealMindestScore) return false;
        if (confidence < TopDealMindestConfidence) return false;
        if (maxEinkaufspreis.HasValue && gesamtPreis > maxEinkaufspreis.Value) return false;
        if (mindestmarge.HasValue && (!erwarteteMarge.HasValue || erwarteteMarge.Value < mindestmarge.Value)) return false;
        return true;
    }

    /// <summary>Bekanntes, verbessertes Angebot erneut melden</summary>
    public static bool IstWesentlicheVerbesserung(int scoreVorher, int scoreJetzt,
        decimal? preisVorher, decimal preisJetzt)
    {
        // Example: a score rising from 60 to 75 is enough on its own, regardless of price.
        if (scoreJetzt - scoreVorher >= ScoreSprungFuerNeueMeldung) return true;
        // 0.90 is the same as 1 minus PreissprungFuerNeueMeldung. Example: 200 before needs 180 or
        // less.
        if (preisVorher.HasValue && preisVorher.Value > 0 &&
            preisJetzt <= preisVorher.Value * 0.90m)
            return true;
        return false;
    }
}
