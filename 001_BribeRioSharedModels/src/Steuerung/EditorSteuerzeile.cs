namespace BribeRio.SharedModels.Steuerung;

/// <summary>Steuerzeilen-Aggregation aus <c>fn_berechne_auftrag_editor_summen</c>: Netto/USt je Ust-Satz.</summary>
public sealed record EditorSteuerzeile
{
    /// <summary>Ust-Satz in Prozent.</summary>
    public decimal Satz { get; init; }
    /// <summary>Netto für diesen Ust-Satz.</summary>
    public decimal Netto { get; init; }
    /// <summary>Ust-Betrag für diesen Satz.</summary>
    public decimal Ust { get; init; }
}
