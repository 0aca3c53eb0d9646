namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>Je gewünschtem Platz ein Eintrag; Anzulegen sind die Plätze, für die bei der Freigabe eine Inventur angelegt wird.</summary>
    public sealed record InventurFreigabePlan(IReadOnlyList<InventurFreigabeEintrag> Eintraege)
    {
        public IReadOnlyList<InventurFreigabeEintrag> Anzulegen => Eintraege
            .Where(e => e.Aktion is InventurFreigabeAktion.Anlegen or InventurFreigabeAktion.ErneutZaehlen).ToList();
    }
}
