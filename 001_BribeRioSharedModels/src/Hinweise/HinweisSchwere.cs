using System.Text.Json.Serialization;

namespace BribeRio.SharedModels.Hinweise;

/// <summary>
/// Schwere eines Prüfhinweises.
///
/// Die Namen kommen aus den Pflichttexten der Hausnotizen 353 und 354 zu
/// M18-5 und sind im Code identisch zur Vorlage `Standard_Hinweise_CS_Inhalt`
/// (Archiv 12.2.53): `Info`, `Warnung`, `Kritisch`.
///
/// Bedeutung der Bausteine im Gesamtkonzept:
///   WI-0 (aktuell): reine Ablage, die KI-Analyse liefert noch keine echten
///        Hinweise.
///   WI-1: `Warnung` blockiert das Speichern nicht.
///   WI-2: `Kritisch` verlangt bei der Speicherung eine Quittung auf der
///        Bedienseite.
/// </summary>
// Enum-Werte als JSON-Text übertragen: die System-API lehnt beliebige Zahlen
// als Enum-Wert ab (Tn108-Befund, Fehler 22P02).
[JsonConverter(typeof(JsonStringEnumConverter<HinweisSchwere>))]
public enum HinweisSchwere
{
    /// <summary>Rein informativ, blockiert nie.</summary>
    Info = 0,

    /// <summary>Empfehlende Prüfung. Speichern ist ausdrücklich erlaubt.</summary>
    Warnung = 1,

    /// <summary>
    /// Blockierende Prüfung: vor der Speicherung ist eine Quittung auf der
    /// Bedienseite zu setzen.
    /// </summary>
    Kritisch = 2,
}
