namespace BribeRio.Installer.Services;

/// <summary>
/// Die Ursache/Loesung-Darstellung eines Einrichtungs-Ergebnisses: aus der Art und dem
/// Schritt folgen die Uebersetzungsschluessel fuer Titel, Ursache und Loesung.
/// </summary>
public sealed record FehlerBild(FehlerArt Art, string? Schritt, string? Code, bool IstErfolg = false)
{
    /// <summary>Titel des Schritts; fehlende oder unbekannte Schritte fallen auf "unerwartet" zurueck.</summary>
    public string TitelSchluessel =>
        !string.IsNullOrEmpty(Schritt) && FehlerDeutung.IstBekannterSchritt(Schritt)
            ? "Lauf.Fehler.Titel." + Schritt
            : "Lauf.Fehler.Titel.unerwartet";

    /// <summary>Uebersetzungsschluessel der Ursache zur Art.</summary>
    public string UrsacheSchluessel => $"Lauf.Fehler.{Art}.Ursache";

    /// <summary>Uebersetzungsschluessel der Loesung zur Art.</summary>
    public string LoesungSchluessel => $"Lauf.Fehler.{Art}.Loesung";
}
