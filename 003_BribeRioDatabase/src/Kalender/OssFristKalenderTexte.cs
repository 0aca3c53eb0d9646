using BribeRio.SharedModels.Tax;

namespace BribeRio.Database.Kalender;

/// <summary>
/// Anzeige-Bausteine des OSS-Fristen-Providers.
/// </summary>
/// <remarks>
/// Die Texte, die ein OSS-Fristereignis auf der Kalender-Oberfläche
/// trägt – Quelle und Ereignisbezeichnung. Beide lassen sich beim Anlegen
/// austauschen.
/// </remarks>
public sealed class OssFristKalenderTexte
{
    /// <summary>Die Werkseinstellungen.</summary>
    public static OssFristKalenderTexte Deutsch { get; } = new();

    /// <summary>
    /// Der Anzeigename der Quelle der Ereignisse.
    /// </summary>
    public Func<string> Quelle { get; init; } = () => "OSS-Fristen";

    /// <summary>
    /// Die Bezeichnung eines Quartals.
    /// </summary>
    public Func<OssQuartalsPflicht, bool, string> Titel { get; init; }
        = DeutscherTitel;

    /// <summary>
    /// Every stand value not listed in the switch reads "erledigt".
    /// </summary>
    private static string DeutscherTitel(OssQuartalsPflicht p, bool laufend)
    {
        var stand = p.Stand switch
        {
            OssPflichtStand.MeldungFehlt =>
                "Meldung fehlt (ohne Umsatz als Nullmeldung)",
            OssPflichtStand.InArbeit => "Meldung in Arbeit",
            OssPflichtStand.Freigegeben => "BOP-Datei noch nicht erzeugt",
            OssPflichtStand.Exportiert => "Übermittlung nicht vermerkt",
            OssPflichtStand.ZahlungOffen => "Zahlung nicht vermerkt",
            _ => "erledigt",
        };
        // For the running quarter the stand text is replaced entirely, whatever its value.
        if (laufend)
        {
            stand = "Quartal läuft noch";
        }
        // Colour and status are decided by the provider; this text only affects the title and the
        // search match.
        return $"OSS-Frist {p.Quartal}: {stand}";
    }
}
