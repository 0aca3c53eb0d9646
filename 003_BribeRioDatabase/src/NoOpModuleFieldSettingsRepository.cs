/*
 * Implements the module field settings contract without any storage, so callers always see no
 * settings and writes vanish.
 */
using BribeRio.Database.SqlRepository;
using BribeRio.SharedModels;

namespace BribeRio.Database;

/// <summary>Wirkungslose Modulfeld-Einstellungen: liefert nichts und speichert nichts.</summary>
internal sealed class NoOpModuleFieldSettingsRepository : IModuleFieldSettingsRepository
{
    /// <summary>
    /// A fresh empty list per call, so callers may add to it freely.
    /// </summary>
    public Task<List<ModuleFieldSetting>> GetByModuleAsync(string moduleName)
        => Task.FromResult(new List<ModuleFieldSetting>());

    public Task ReplaceModuleAsync(string moduleName, IEnumerable<ModuleFieldSetting> fields)
        => Task.CompletedTask;

    public Task ResetModuleAsync(string moduleName)
        => Task.CompletedTask;
}
