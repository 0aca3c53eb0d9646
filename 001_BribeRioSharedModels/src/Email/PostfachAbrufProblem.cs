namespace BribeRio.SharedModels.Email;

/// <summary>
/// Ein Postfach, dessen Abruf gescheitert ist, mit Art und Grund.
/// </summary>
public sealed class PostfachAbrufProblem
{
    public int KontoId { get; init; }
    public string Adresse { get; init; } = "";

    public PostfachAbrufArt Art { get; init; }

    /// <summary>Anzuzeigender Grund, z. B. welcher Arbeitsplatz den Zugriff hält.</summary>
    public string Grund { get; init; } = "";

    /// <summary>
    /// Every kind except Teilfehler means the mailbox was not fetched at all.
    /// </summary>
    public bool GarNichtAbgerufen => Art != PostfachAbrufArt.Teilfehler;

    /// <summary>Nur der Nutzer kann es beheben: ein Passwort für diesen Arbeitsplatz fehlt.</summary>
    public bool SelbstBehebbar => Art == PostfachAbrufArt.PasswortFehlt;

}

/// <summary>Anzeigetexte für Abrufprobleme. Die Art wird aus dem Text
/// wiedererkannt, die Texte sind daher fest.</summary>
public static class PostfachAbrufGruende
{
    public const string KeinPasswort = "kein Passwort auf diesem PC";
    public const string FehlgeschlagenPraefix = "Abruf fehlgeschlagen: ";
    /// <summary>
    /// ArtVon recognises locked mailboxes only by this prefix, so the default text without a
    /// workstation name is not classed as Gesperrt.
    /// </summary>
    private const string GesperrtPraefix = "wird gerade an ";

    public static string Gesperrt(string? arbeitsplatz) =>
        string.IsNullOrWhiteSpace(arbeitsplatz)
            ? "wird gerade an einem anderen Arbeitsplatz abgerufen"
            : GesperrtPraefix + arbeitsplatz.Trim() + " abgerufen";

    public static string Fehlgeschlagen(string? meldung) =>
        FehlgeschlagenPraefix + (meldung ?? "").Trim();

    /// <summary>Ordnet einen Hinweistext einer Abrufart zu.</summary>
    public static PostfachAbrufArt ArtVon(string? hinweis)
    {
        var h = (hinweis ?? "").Trim();
        // The lock prefix is checked before the password text, so a lock message wins.
        if (h.StartsWith(GesperrtPraefix, StringComparison.OrdinalIgnoreCase))
        {
            return PostfachAbrufArt.Gesperrt;
        }

        // Any text without either marker, including empty input, counts as Fehlgeschlagen.
        return h.Contains(KeinPasswort, StringComparison.OrdinalIgnoreCase)
            ? PostfachAbrufArt.PasswortFehlt
            : PostfachAbrufArt.Fehlgeschlagen;
    }
}
