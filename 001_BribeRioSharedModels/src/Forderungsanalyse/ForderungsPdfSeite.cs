namespace BribeRio.SharedModels.Forderungsanalyse;

/// <summary>Eine Seite des Dokuments mit ihrer Nummer im Dokument.</summary>
public sealed record ForderungsPdfSeite(
    /// <summary>Nummer.</summary>
    int Nummer,
    /// <summary>Text.</summary>
    string Text);
