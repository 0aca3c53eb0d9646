using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Services;

/// <summary>
/// Verschmilzt Mitarbeiter- (<see cref="BenutzerFirma"/>) und Session-Datensaetze
/// ohne Supabase-Aufrufe soweit es nicht zwingend ist (Sessions werden ohnehin geladen).
/// Damit ist die Merge-Logik aus den Desktop-ViewModels isoliert unit-testbar.
/// </summary>
public static class TeamStatusListBuilder
{
    /// <summary>
    /// Baut die Status-Liste fuer die Team-Übersicht.
    /// </summary>
    /// <param name="benutzer">Alle Mitarbeiter der Firma (auch inaktive).</param>
    /// <param name="sessions">Alle vorhandenen Sessions (auch fremder Firma ist egal, wird per User_Id gemappt).</param>
    /// <param name="nowUtc">Aktuelle UTC-Zeit (Tests koennen eine konstante uebergeben).</param>
    /// <param name="angemeldetUserId">Aktueller Desktop-Benutzer; wird als aktiv markiert.</param>
    /// <param name="eigeneVersion">
    /// Optional: App-Version des Desktop-Clients, auch wenn eine aeltere Session-Zeile noch
    /// falsch/leer ist.
    /// </param>
    public static List<TeamMemberStatus> Build(
        IEnumerable<BenutzerFirma> benutzer,
        IEnumerable<UserSession> sessions,
        DateTime nowUtc,
        Guid? angemeldetUserId = null,
        string? eigeneVersion = null)
    {
        // Only each user's newest session counts; several rows for one user collapse to the one
        // with the latest LastSeenAt.
        var latestPerUser = sessions
            .GroupBy(s => s.User_Id)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(s => s.LastSeenAt).First());

        // Inactive staff are dropped, and sessions of users not in this list are never looked up.
        // Rows then sort by the numeric enum value of Status, newest first within a status, with
        // no LastSeen last.
        return benutzer
            .Where(b => b.Aktiv)
            .Select(b =>
            {
                // With no session, session stays null, so the member shows Offline with an empty
                // version.
                latestPerUser.TryGetValue(b.User_Id, out var session);
                // Guid.Empty never matches, so a default id marks nobody as the current user.
                var istIch = angemeldetUserId.HasValue
                    && angemeldetUserId.Value != Guid.Empty
                    && b.User_Id == angemeldetUserId.Value;
                // The own row always uses nowUtc, so the current user shows Online even with a
                // stale or missing session.
                var lastSeen = istIch ? nowUtc : session?.LastSeenAt;
                // A blank eigeneVersion falls back to the session version, then to an empty
                // string.
                var version = istIch && !string.IsNullOrWhiteSpace(eigeneVersion)
                    ? eigeneVersion
                    : session?.AppVersion ?? "";

                return new TeamMemberStatus
                {
                    UserId = b.User_Id,
                    Name = BuildName(b),
                    LastSeenUtc = lastSeen,
                    AppVersion = version,
                    IstIch = istIch,
                    Status = lastSeen.HasValue
                        ? UserPresenceCalculator.FromLastSeen(lastSeen.Value, nowUtc)
                        : UserPresenceStatus.Offline
                };
            })
            .OrderBy(e => (int)e.Status)
            .ThenByDescending(e => e.LastSeenUtc ?? DateTime.MinValue)
            .ToList();
    }

    private static string BuildName(BenutzerFirma b)
    {
        // Trim removes the gap when a part is empty: "Anna" and "" give "Anna". If both are blank,
        // Benutzername is used, or "" when it is null.
        var name = $"{b.Vorname} {b.Nachname}".Trim();
        return string.IsNullOrWhiteSpace(name) ? b.Benutzername ?? "" : name;
    }
}
