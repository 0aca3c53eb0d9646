namespace BribeRio.Database
{
    /// <summary>Ergebnis einer Passwortänderung.</summary>
    /// <param name="Art">Art des Ergebnisses.</param>
    /// <param name="Fehler">Meldungstext.</param>
    /// <param name="Kennung">Kennung des betroffenen Zugangs.</param>
    /// <param name="ZugangNeuAngelegt">Gibt an, ob der Zugang bei dieser Änderung neu angelegt wurde.</param>
    public sealed record PasswortSetzenErgebnis(
        PasswortSetzenErgebnisArt Art,
        string Fehler,
        string Kennung = null,
        bool ZugangNeuAngelegt = false);
}
