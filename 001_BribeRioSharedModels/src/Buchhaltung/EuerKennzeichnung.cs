namespace BribeRio.SharedModels.Buchhaltung;

public enum EuerVorgangArt
{
    /// <summary>
    /// Starts at 1, so zero is not a named member.
    /// </summary>
    Einnahme = 1,
    Ausgabe = 2,
    Steuer = 3,
    Neutral = 4
}

public enum EuerVorgangQuelle
{
    Beleg = 1,
    Dokument = 2
}
