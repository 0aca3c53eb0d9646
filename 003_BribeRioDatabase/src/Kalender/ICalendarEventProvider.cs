// Modul Kalender: Provider-Abstraktion für Kalender-Quellen.

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Kalender;

/// <summary>
/// Liefert <see cref="CalendarEventModel"/> für einen Bereich. <see cref="RequiredPermission"/>: die
/// Berechtigung, die für diesen Provider nötig ist.
/// </summary>
public interface ICalendarEventProvider
{
    string ProviderKey { get; }
    string AnzeigeName { get; }
    /// <summary>
    /// A plain string, so it must match the permission names used wherever access is checked.
    /// </summary>
    string RequiredPermission { get; }
    Task<IReadOnlyList<CalendarEventModel>> GetEventsAsync(DateTime von, DateTime bis, KalenderFilter filter, CancellationToken ct);
}
