using BribeRio.SharedModels;
using BribeRio.SharedModels.Kalender;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Kalender.Ki
{
    /// <summary>Was der Kalender-Abschnitt von der Außenwelt braucht.</summary>
    public interface IKalenderKiDaten
    {
        /// <summary>Termine in der Spanne.</summary>
        Task<IReadOnlyList<CalendarEventModel>> EventsAsync(DateTime von, DateTime bis, CancellationToken ct);
        /// <summary>
        /// The reference time comes from here rather than from the system clock, so results follow
        /// whatever clock the implementation supplies.
        /// </summary>
        DateTime Jetzt { get; }
        /// <summary>Arbeitszeit von/bis — für "freie Slots".</summary>
        TimeSpan ArbeitszeitVon { get; }
        /// <summary>
        /// Nothing here requires ArbeitszeitBis to be after ArbeitszeitVon. For example, 08:00 to
        /// 17:00 gives a nine-hour window per day.
        /// </summary>
        TimeSpan ArbeitszeitBis { get; }
    }
}
