using System;
using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Extensions.ImageTools.Models;

/// <summary>
/// Kontext für den ImageTools-Editor.
/// <para>
/// Die Auflösung "Dateiname → voller Pfad" liegt beim Aufrufer (Host),
/// nicht in der Extension. So bleibt die Extension vollständig
/// entkoppelt vom Pfad-/Persistenz-Schema der Host-Anwendung.
/// </para>
/// </summary>
public sealed class ImageToolsContext
{
    /// <summary>
    /// The ProduktId is passed through from the host. The image paths in this context are already
    /// resolved by the host.
    /// </summary>
    public int ProduktId { get; init; }
    /// <summary>
    /// TitleSuffix has no default, so it stays null when the host does not set it.
    /// </summary>
    public string TitleSuffix { get; init; }

    /// <summary>
    /// Aufgelöste Bilder (Filename mit absolutem DisplayPath).
    /// Der Host ist für das Auflösen aus der DB zuständig —
    /// die Extension liest nur.
    /// </summary>
    public ObservableCollection<ProduktBild> CurrentImages { get; init; } = [];

    /// <summary>
    /// Delegate: wandelt einen rohen DB-Eintrag in einen anzeigbaren
    /// Voll-Pfad um. Der Host übernimmt die Dateisystem-Logik.
    /// </summary>
    public Func<string, string> ResolveForDisplay { get; init; } = _ => null;

    /// <summary>Azure-AI-Vision-Endpoint.</summary>
    public string AzureAIVisionEndpoint { get; init; }

    /// <summary>Azure-AI-Vision-API-Key.</summary>
    public string AzureAIVisionKey { get; init; }

    /// <summary>Basisverzeichnis zum Aufbau von Save-Pfaden (optional).</summary>
    public string ImagesFolder { get; init; } = "";
}
