/*
 * Implements the custom field value store contract with no backing storage: each read returns a
 * new, empty collection and each save, set or delete finishes immediately without effect.
 */
using BribeRio.Database.SqlRepository;

namespace BribeRio.Database;

/// <summary>
/// Wirkungslose Ablage fuer benutzerdefinierte Feldwerte: liefert leere Ergebnisse und speichert nichts.
/// </summary>
internal sealed class NoOpModuleRecordCustomValuesRepository : IModuleRecordCustomValuesRepository
{
    public Task<Dictionary<string, string>> GetByRecordAsync(string moduleName, int recordId)
        => Task.FromResult(new Dictionary<string, string>());

    /// <summary>
    /// Returns an empty map whatever ids are passed; recordIds is never enumerated.
    /// </summary>
    public Task<Dictionary<int, Dictionary<string, string>>> GetByRecordsAsync(
        string moduleName, IEnumerable<int> recordIds)
        => Task.FromResult(new Dictionary<int, Dictionary<string, string>>());

    /// <summary>
    /// The values are neither read nor kept; a later GetByRecordAsync still returns an empty
    /// dictionary.
    /// </summary>
    public Task SaveRecordAsync(string moduleName, int recordId,
        IDictionary<string, string> values)
        => Task.CompletedTask;

    public Task SetValueAsync(string moduleName, int recordId,
        string columnUniqueKey, string value)
        => Task.CompletedTask;

    public Task DeleteRecordAsync(string moduleName, int recordId)
        => Task.CompletedTask;

    public Task DeleteColumnAsync(string moduleName, string columnUniqueKey)
        => Task.CompletedTask;

    /// <summary>
    /// No column gets a count, not even zero, so callers looking up a key find it absent.
    /// </summary>
    public Task<Dictionary<string, int>> CountValuesByColumnAsync(
        string moduleName, IReadOnlyCollection<string> columnUniqueKeys)
        => Task.FromResult(new Dictionary<string, int>());

    public Task<List<CustomFieldValueEntry>> GetColumnValuesAsync(
        string moduleName, string columnUniqueKey, int max)
        => Task.FromResult(new List<CustomFieldValueEntry>());
}
