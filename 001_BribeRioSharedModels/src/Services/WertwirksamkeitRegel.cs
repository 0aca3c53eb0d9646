namespace BribeRio.SharedModels.Services;

/// <summary>Einheitliche Wertwirksamkeit nach Korrekturstatus: nur Statuscodes 0 bis 4 wirken am
/// Bestand, alle anderen und fehlende sind blockierend.</summary>
public static class WertwirksamkeitRegel
{
    /// <summary>
    /// A null code matches no pattern and is blocking, as are negatives and codes above 4.
    /// </summary>
    public static MengenwirksamkeitsKlasse Klassifiziere(int? korrekturstatusCode)
        => korrekturstatusCode is >= 0 and <= 4 ? MengenwirksamkeitsKlasse.Wirksam : MengenwirksamkeitsKlasse.Blockierend;
}
