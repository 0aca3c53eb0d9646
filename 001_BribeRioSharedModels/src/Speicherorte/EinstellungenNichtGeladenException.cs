using System;

namespace BribeRio.SharedModels.Speicherorte;

/// <summary>
/// Wird ausgelöst, wenn Einstellungen gespeichert werden sollen, die noch ein
/// Platzhalter sind: die Firmeneinstellungen wurden vor dem Schreiben nicht
/// geladen. Gespeichert wird dann nichts, damit keine Werkswerte die
/// gespeicherten Einstellungen überschreiben.
/// </summary>
public sealed class EinstellungenNichtGeladenException : InvalidOperationException
{
    private const string Rueckfall =
        "Die Einstellungen der Firma sind noch nicht geladen. Gespeichert wurde " +
        "nichts, damit sie nicht auf Werkswerte zurückfallen. Bitte BribeRio " +
        "neu starten.";

    /// <summary>
    /// Liefert den Meldungstext in der Sprache der App. Wird je Ausnahme
    /// ausgewertet; ist er leer oder schlägt er fehl, gilt der deutsche Standardtext.
    /// </summary>
    public static Func<string?>? Meldungstext { get; set; }

    /// <summary>
    /// The text is computed during base construction, which is why Text is static and runs before
    /// any instance state exists.
    /// </summary>
    public EinstellungenNichtGeladenException() : base(Text())
    {
    }

    private static string Text()
    {
        // A failing or empty delegate must not replace this exception, so every error falls back
        // to the German default text.
        try
        {
            var t = Meldungstext?.Invoke();
            return string.IsNullOrWhiteSpace(t) ? Rueckfall : t;
        }
        catch
        {
            return Rueckfall;
        }
    }
}
