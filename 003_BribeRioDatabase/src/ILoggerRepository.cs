/*
 * Declares async access to log entries: read all of them, read those for one module and object id,
 * or add one.
 */
using System.Collections.ObjectModel;
using BribeRio.SharedModels;

namespace BribeRio.Database;

public interface ILoggerRepository
{
    Task<ObservableCollection<LoggerModel>> GetLogsAsync();
    Task<ObservableCollection<LoggerModel>> GetLogsAsync(string modul, int objektId);
    Task<LoggerModel> AddLogAsync(LoggerModel log);
}
