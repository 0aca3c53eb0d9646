namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Anlagenspiegel zur Anlage AVEÜR, aus dem Anlagenregister gerechnet.
///
/// Die Anlage ist eine interne Übersicht. Sie enthält <i>keine</i> amtliche
/// Zeilen- oder Zellen-Zuordnung; siehe <see cref="AnlagenspiegelText.Vorbehalt"/>.
/// </summary>
public sealed class Anlagenspiegel
{
    public int Wirtschaftsjahr { get; init; }

    /// <summary>Kalendermonat, in dem das Wirtschaftsjahr beginnt (1 = Kalenderjahr).</summary>
    public int WirtschaftsjahrBeginnMonat { get; init; } = 1;

    public DateTime Von { get; init; }

    public DateTime Bis { get; init; }

    public IReadOnlyList<AnlagenspiegelZeile> Zeilen { get; init; } = Array.Empty<AnlagenspiegelZeile>();

    /// <summary>
    /// Anlagengüter dieses Jahres, die der Spiegel nicht rechnen kann
    /// — unbrauchbare Nutzungsdauer, fehlende Bemessungsgrundlage, widersprüchliche
    /// Abgangsangaben. Sie sind aus dem Anlagenverzeichnis bekannt, und der Spiegel
    /// würde sie ohne diese Liste stillschweigend weglassen.
    /// </summary>
    public IReadOnlyList<AnlagenspiegelAusfall> Ausfaelle { get; init; } = Array.Empty<AnlagenspiegelAusfall>();

    /// <summary>
    /// Recomputed on every access and sums only Zeilen. Ausfaelle never add to it, which is why
    /// every failure line says the asset is missing from the totals.
    /// </summary>
    public AnlagenspiegelZeile Summe => new()
    {
        Bezeichnung = "Summe",
        Art = AnlagenspiegelArt.Summe,
        Anschaffungskosten = Zeilen.Sum(z => z.Anschaffungskosten),
        BuchwertAnfang = Zeilen.Sum(z => z.BuchwertAnfang),
        Zugang = Zeilen.Sum(z => z.Zugang),
        Abgang = Zeilen.Sum(z => z.Abgang),
        Afa = Zeilen.Sum(z => z.Afa),
    };

    /// <summary>
    /// Also true when every asset of the year failed, so the schedule is still shown with its
    /// failure list even with no rows.
    /// </summary>
    public bool HatInhalt => Zeilen.Count > 0 || Ausfaelle.Count > 0;
}
