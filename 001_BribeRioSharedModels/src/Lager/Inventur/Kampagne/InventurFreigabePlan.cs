namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>Die Plätze, für die bei der Freigabe eine Inventur angelegt wird.</summary>
    public sealed record InventurFreigabePlan(IReadOnlyList<InventurFreigabeEintrag> Anzulegen);
}
