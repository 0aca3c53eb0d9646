using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>
/// Zugriff auf <c>MODUL_FELD_EINSTELLUNG</c> — pro Record: welche Gruppen,
/// welche Felder einer Modul-Eingabemaske sichtbar/ausgeblendet sind.
/// </summary>
public interface IModuleFieldSettingsRepository
{
    /// <summary>Alle Einstellungen eines Moduls — für den Lade-Abgleich.</summary>
    Task<List<ModuleFieldSetting>> GetByModuleAsync(string moduleName);

    /// <summary>
    /// Ersetzt sämtliche Einstellungen eines Moduls atomar
    /// (löschen + einfügen) — Zustand in der Struktur-Ansicht und Endansicht.
    /// </summary>
    Task ReplaceModuleAsync(string moduleName, IEnumerable<ModuleFieldSetting> fields);

    /// <summary>
    /// Entfernt alle Einstellungen eines Moduls — zurück zum
    /// „alles sichtbar"-Standard.
    /// </summary>
    Task ResetModuleAsync(string moduleName);
}
