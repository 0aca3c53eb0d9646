using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database;


/// <summary>
/// Zugriff auf die EAV-Tabelle <c>MODUL_RECORD_CUSTOM_VALUES</c>:
/// benutzerdefinierte Feldwerte je Datensatz eines
/// Moduls.
/// </summary>
public interface IModuleRecordCustomValuesRepository
{
    /// <summary>
    /// Alle benutzerdefinierten Werte eines Datensatzes (Spaltenschlüssel -> Wert).
    /// </summary>
    Task<Dictionary<string, string>> GetByRecordAsync(string moduleName, int recordId);

    /// <summary>
    /// Alle benutzerdefinierten Werte der angegebenen Datensätze in einer Abfrage
    /// (Datensatz-ID -> (Spaltenschlüssel -> Wert)). Datensätze ohne Custom-Werte
    /// tauchen nicht im Ergebnis auf.
    /// </summary>
    Task<Dictionary<int, Dictionary<string, string>>> GetByRecordsAsync(string moduleName, IEnumerable<int> recordIds);

    /// <summary>
    /// Speichert alle benutzerdefinierten Werte eines Datensatzes.
    /// </summary>
    Task SaveRecordAsync(string moduleName, int recordId, IDictionary<string, string> values);

    /// <summary>
    /// Setzt einen einzelnen Wert.
    /// </summary>
    Task SetValueAsync(string moduleName, int recordId, string columnUniqueKey, string value);

    /// <summary>
    /// Entfernt sämtliche benutzerdefinierten Werte eines Datensatzes
    /// (z. B. beim Löschen/Ersetzen des Records).
    /// </summary>
    Task DeleteRecordAsync(string moduleName, int recordId);

    /// <summary>
    /// Entfernt sämtliche benutzerdefinierten Werte genau einer Spalte
    /// (z. B. beim Löschen der Spalte in der Strukturansicht Endansicht).
    /// </summary>
    Task DeleteColumnAsync(string moduleName, string columnUniqueKey);

    /// <summary>
    /// Anzahl der Datensätze je Custom-Feld (Spaltenschlüssel -> Anzahl Datensätze,
    /// die einen Wert für diesen Schlüssel haben) — Datennutzung in der Struktur-
    /// ansicht Endansicht.
    /// </summary>
    Task<Dictionary<string, int>> CountValuesByColumnAsync(string moduleName, IReadOnlyCollection<string> columnUniqueKeys);

    /// <summary>
    /// Vorhandene Werte einer benutzerdefinierten Spalte als
    /// Häufigkeitsliste (Dropdown-Vorschläge in der Endansicht),
    /// höchstens <paramref name="max"/> Einträge.
    /// </summary>
    Task<List<CustomFieldValueEntry>> GetColumnValuesAsync(string moduleName, string columnUniqueKey, int max);
}
