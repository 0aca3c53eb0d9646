namespace BribeRio.SharedModels
{
    /// <summary>Ein Verweis eines Belegs auf einen verknüpften Beleg, mit dessen Nummer als Text.</summary>
    public sealed class VerknuepfterBelegVerweis
    {
        public string? NrText { get; set; }
    }
}
