namespace BribeRio.SharedModels.Auftragsabschluss;

/// <summary>Was die Freigabe eines Auftragsabschlusses prüft.</summary>
public sealed class AuftragsabschlussPruefkontext
{
    public bool MangelberichtImBueroAbgeschlossen { get; init; }
    public bool HatAktiveLaufkarte { get; init; }
    public bool HatOffeneZeitbuchung { get; init; }
    public IReadOnlyList<string> MitarbeiterOhneKostensatz { get; init; } = [];
}

/// <summary>Die Gründe, die die Freigabe blockieren; ohne Gründe ist sie möglich.</summary>
public sealed record AuftragsabschlussPruefergebnis(IReadOnlyList<string> Blocker)
{
    public bool Freigabe => Blocker.Count == 0;
}
