/*
 * Decides how a user is attached to a company by querying Firmen_Benutzer on an already open
 * connection that is neither opened nor closed here. It first looks for an open membership row
 * whose Benutzername or Email equals the username and whose user_id is NULL or the literal in the
 * query. If none exists, a row count chooses between Bootstrap for an empty table and
 * EinladungErforderlich otherwise. Only EinladungAnnehmen carries ids.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BribeRio.Database.SqlRepository;

/// <summary>Art der Mitgliedsfirma-Zuordnung.</summary>
public enum FirmaZuordnungArt
{
    /// <summary>Offene pending-Mitgliedschaft (user_id leer).</summary>
    EinladungAnnehmen,

    /// <summary>Firmen_Benutzer leer.</summary>
    Bootstrap,

    /// <summary>Keine offene Mitgliedschaft, Firmen_Benutzer nicht leer.</summary>
    EinladungErforderlich
}

/// <summary>Ergebnis der Zuordnung (Einladung wird vor Bootstrap geprüft).</summary>
public sealed record FirmaZuordnung(FirmaZuordnungArt Art, int? FirmaId, int? PendingMembershipId);

/// <summary>
/// Lädt die Zuordnung anhand <c>[Firmen_Benutzer].[Benutzername]</c> / <c>Email</c>.
/// </summary>
public static class LokaleFirmaZuordnung
{
    /// <summary>
    /// Not async, so a null connection or a blank username throws at the call itself rather than
    /// inside the returned task.
    /// </summary>
    public static Task<FirmaZuordnung> BestimmeAsync(SqlConnection con, string username)
    {
        if (con is null) throw new ArgumentNullException(nameof(con));
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("username leer", nameof(username));
        return BestimmeInternAsync(con, username);
    }

    private static async Task<FirmaZuordnung> BestimmeInternAsync(SqlConnection con, string username)
    {
        // ORDER BY [id] with TOP 1 makes the oldest matching row win when several invitations
        // match.
        await using (SqlCommand pend = new SqlCommand(
                         """
                         SELECT TOP 1 [id], [firma_id]
                         FROM dbo.[Firmen_Benutzer]
                         WHERE ([Benutzername] = @u OR [Email] = @u)
                           AND ([user_id] IS NULL OR [user_id] = '00000000-0000-0000-0000-000000000000')
                         ORDER BY [id];
                         """,
                         con))
        {
            pend.Parameters.AddWithValue("@u", username);
            await using (SqlDataReader r = await pend.ExecuteReaderAsync())
            {
                // Only the first row is read; if there is no row, the code falls through to the
                // count.
                if (await r.ReadAsync())
                {
                    int membershipId = Convert.ToInt32(r["id"]);
                    int firmaId = Convert.ToInt32(r["firma_id"]);
                    return new FirmaZuordnung(FirmaZuordnungArt.EinladungAnnehmen, firmaId, membershipId);
                }
            }
        }

        // The reader is already disposed here, which the connection needs before it runs a second
        // command unless multiple active result sets are enabled.
        await using (SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.[Firmen_Benutzer];", con))
        {
            int anzahl = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            // Example: 0 rows gives Bootstrap; 3 rows with none open for this user gives
            // EinladungErforderlich.
            if (anzahl == 0)
                return new FirmaZuordnung(FirmaZuordnungArt.Bootstrap, null, null);
            return new FirmaZuordnung(FirmaZuordnungArt.EinladungErforderlich, null, null);
        }
    }
}
