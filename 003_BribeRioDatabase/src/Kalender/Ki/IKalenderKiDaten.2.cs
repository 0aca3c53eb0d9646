// Modul Kalender-KI: Read-Datenzugriff auf Termine und Arbeitszeit.

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BribeRio.SharedModels.Kalender;

namespace BribeRio.Database.Kalender.Ki;

/// <summary>
/// Exposes only getters and one query: the current time, working-hours bounds as TimeSpan values,
/// and the events between von and bis.
/// </summary>
public interface IKalenderKiDaten
{
    DateTime Jetzt { get; }
    TimeSpan ArbeitszeitVon { get; }
    TimeSpan ArbeitszeitBis { get; }
    Task<IReadOnlyList<CalendarEventModel>> EventsAsync(DateTime von, DateTime bis, CancellationToken ct);
}
