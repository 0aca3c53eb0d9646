/*
 * Finds the existing appointments that clash in time with a candidate appointment.
 */
using BribeRio.SharedModels.Kalender;
using Enums = BribeRio.SharedModels.Enums;

namespace BribeRio.Database.Kalender;

public static class KalenderKonfliktService
{
    public static IReadOnlyList<KalenderTermin> FindeKonflikte(KalenderTermin kandidat, IEnumerable<KalenderTermin> bestehende)
    {
        // An appointment clashes if it belongs to the same user, has a different id, is not
        // cancelled and overlaps the candidate; an end at 10:00 and a start at 10:00 do not
        // overlap.
        return bestehende.Where(t =>
                t.Id != kandidat.Id &&
                t.User_Id == kandidat.User_Id &&
                t.Status != Enums.KalenderTerminStatus.Abgesagt &&
                kandidat.StartZeit < t.EndeZeit &&
                t.StartZeit < kandidat.EndeZeit)
            .ToList();
    }
}
