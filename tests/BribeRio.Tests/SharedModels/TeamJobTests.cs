/*
 * Checks how @-mentions are resolved against known people, how existing mention rows are
 * reconciled with the newly wanted users, and how presence follows from the last-seen time.
 */
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kommentare;
using BribeRio.SharedModels.Services;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class TeamJobTests
{
    [Fact]
    public void Erwaehnungsregeln_PersonenUndAbgleich_UndAnwesenheit()
    {
        Erwaehnbar anna = new(Guid.NewGuid(), "Anna"), annaBerg = new(Guid.NewGuid(), "Anna Berg"), bob = new(Guid.NewGuid(), "Bob");

        // "@Anna Berg" resolves to the longer matching name and not to "Anna"; the @ inside the
        // mail address is no mention; the user passed as ohne is left out, even when mentioned
        // twice.
        var personen = Erwaehnungsregeln.Personen("@Anna Berg und @Bob, bitte an info@Bob.de denken. @Bob", [anna, annaBerg, bob], ohne: bob.Id);
        Assert.Equal(new[] { annaBerg.Id }, personen);

        // The open mention of a user no longer wanted is removed. The other user already has a
        // mention that is marked done, so she is neither added again nor removed, and only the
        // two-word user is new.
        var abgleich = Erwaehnungsregeln.Abgleich([new KommentarErwaehnung { Id = 1, UserId = bob.Id }, new KommentarErwaehnung { Id = 2, UserId = anna.Id, ErledigtAm = DateTime.UtcNow }], [annaBerg.Id, anna.Id]);
        Assert.Equal(new[] { annaBerg.Id }, abgleich.Neu);
        Assert.Equal(new[] { 1L }, abgleich.Entfernen);

        var jetzt = new DateTime(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);
        // 119 s counts as online, 600 s as inactive and 601 s as offline, and a last-seen time 30
        // s in the future still counts as online.
        Assert.Equal(new[] { UserPresenceStatus.Online, UserPresenceStatus.Inaktiv, UserPresenceStatus.Offline, UserPresenceStatus.Online },
            new[] { 119, 600, 601, -30 }.Select(s => UserPresenceCalculator.FromLastSeen(jetzt.AddSeconds(-s), jetzt)));
    }
}
