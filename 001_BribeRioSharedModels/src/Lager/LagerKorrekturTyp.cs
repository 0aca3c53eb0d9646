namespace BribeRio.SharedModels.Lager;

/// <summary>Gründe für eine Bestandskorrektur im Lager.</summary>
public enum LagerKorrekturTyp
{
    /// <summary>
    /// Explicit values 0 to 3 keep stored correction reasons stable.
    /// </summary>
    Inventurdifferenz = 0,
    SchwundVerlust = 1,
    Beschaedigung = 2,
    Sonstige = 3
}
