namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>Die Beschriftungen der Inventur-Rechte, wie sie Berechtigungsmeldungen nennen.</summary>
public static class InventurRechtTexte
{
    /// <summary>A value without a declared member gives its ToString text.</summary>
    public static string Label(InventurRecht recht) => recht switch
    {
        InventurRecht.Starten => "Inventur starten",
        InventurRecht.Pruefen => "Inventur prüfen",
        InventurRecht.Abschliessen => "Inventur abschließen",
        InventurRecht.Stornieren => "Inventur stornieren",
        _ => recht.ToString()
    };
}
