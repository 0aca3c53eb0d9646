/*
 * Manages reusable text blocks for document conditions, stored per company and document type in
 * SQL Server. Reads go through one shared query that can filter to active blocks, and rows are
 * turned into objects by column position. Inserts and updates share a parameter-filling helper,
 * and both overwrite the block's company id with the provider's value before writing.
 * VorlagenAnlegenWennLeerAsync combines loading and inserting to seed a document type with default
 * blocks only when it has none yet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Konditions-Baustein-Repository gegen dbo.beleg_konditions_bausteine (MS SQL).
    /// Mandant wird pro Operation ueber den Firma-ID-Provider gezogen.
    /// </summary>
    public class SqlBelegKonditionenRepository : IBelegKonditionenRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// May return null; AnlegenAsync then leaves the block's existing user id untouched.
        /// </summary>
        private readonly Func<Guid?> _userIdProvider;

        /// <summary>
        /// The column order here fixes the ordinal positions Lies reads (0 = id … 7 = aktiv), so
        /// reordering or adding columns requires changing Lies as well.
        /// </summary>
        private const string Spalten = "id, firma_id, user_id, dokument_art, titel, inhalt, reihenfolge, aktiv";

        public SqlBelegKonditionenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Both public loaders differ only in whether inactive blocks are included.
        /// </summary>
        public Task<List<BelegKonditionsBaustein>> LadeAlleAsync(DokumentArt art) => LadeAsync(art, nurAktive: false);
        public Task<List<BelegKonditionsBaustein>> LadeAktiveAsync(DokumentArt art) => LadeAsync(art, nurAktive: true);

        private async Task<List<BelegKonditionsBaustein>> LadeAsync(DokumentArt art, bool nurAktive)
        {
            var liste = new List<BelegKonditionsBaustein>();
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // Only the fixed literal "AND aktiv = 1" is spliced into the SQL; all values travel as
            // parameters. Sorting by reihenfolge, then titel, gives a stable order when two blocks
            // share the same position number.
            cmd.CommandText = $@"
SELECT {Spalten}
FROM dbo.beleg_konditions_bausteine
WHERE firma_id = @firma_id AND dokument_art = @dokument_art
      {(nurAktive ? "AND aktiv = 1" : "")}
ORDER BY reihenfolge ASC, titel ASC;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // The enum is sent as its integer value, matching how Lies reads dokument_art back
            // with GetInt32.
            cmd.Parameters.AddWithValue("@dokument_art", (int)art);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) liste.Add(Lies(r));
            return liste;
        }

        /// <summary>
        /// Maps a row by position: NULL user_id becomes Guid.Empty, NULL title or content becomes
        /// "", and NULL aktiv becomes false. id, firma_id, dokument_art and reihenfolge are read
        /// without a null check.
        /// </summary>
        private static BelegKonditionsBaustein Lies(System.Data.Common.DbDataReader r) => new BelegKonditionsBaustein
        {
            ID = r.GetInt32(0),
            FirmaID = r.GetInt32(1),
            User_Id = r.IsDBNull(2) ? Guid.Empty : r.GetGuid(2),
            DokumentArt = r.GetInt32(3),
            Titel = r.IsDBNull(4) ? "" : r.GetString(4),
            Inhalt = r.IsDBNull(5) ? "" : r.GetString(5),
            Reihenfolge = r.GetInt32(6),
            Aktiv = !r.IsDBNull(7) && r.GetBoolean(7)
        };

        public async Task<BelegKonditionsBaustein> AnlegenAsync(BelegKonditionsBaustein baustein)
        {
            if (baustein == null) throw new ArgumentNullException(nameof(baustein));
            baustein.FirmaID = _firmaIdProvider();
            var user = _userIdProvider();
            // With no current user, the block keeps its own User_Id; if that is Guid.Empty, Fuelle
            // stores it as NULL.
            if (user.HasValue) baustein.User_Id = user.Value;

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            // OUTPUT INSERTED.id returns the new row's id as the single scalar of this statement.
            cmd.CommandText = @"
INSERT INTO dbo.beleg_konditions_bausteine (firma_id, user_id, dokument_art, titel, inhalt, reihenfolge, aktiv)
OUTPUT INSERTED.id
VALUES (@firma_id, @user_id, @dokument_art, @titel, @inhalt, @reihenfolge, @aktiv);
";
            Fuelle(cmd, baustein);
            var neueId = await cmd.ExecuteScalarAsync();
            // The id is parsed from its string form; if the scalar is missing or not an integer,
            // ID stays unchanged.
            if (neueId != null && int.TryParse(neueId.ToString(), out var id)) baustein.ID = id;
            return baustein;
        }

        public async Task<BelegKonditionsBaustein> AktualisierenAsync(BelegKonditionsBaustein baustein)
        {
            if (baustein == null) throw new ArgumentNullException(nameof(baustein));
            // Fuelle also binds @user_id, but the UPDATE neither sets nor filters on user_id, so
            // the stored user is never changed here.
            baustein.FirmaID = _firmaIdProvider();

            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
UPDATE dbo.beleg_konditions_bausteine
SET dokument_art = @dokument_art,
    titel        = @titel,
    inhalt       = @inhalt,
    reihenfolge  = @reihenfolge,
    aktiv        = @aktiv
WHERE id = @id AND firma_id = @firma_id;
";
            Fuelle(cmd, baustein);
            // Added separately because Fuelle does not bind @id; without it the UPDATE would fail
            // for a missing parameter.
            cmd.Parameters.AddWithValue("@id", baustein.ID);
            await cmd.ExecuteNonQueryAsync();
            return baustein;
        }

        private void Fuelle(SqlCommand cmd, BelegKonditionsBaustein b)
        {
            cmd.Parameters.AddWithValue("@firma_id", b.FirmaID);
            // Guid.Empty is written as NULL, the reverse of Lies, so an empty user id survives a
            // save-and-load round trip.
            cmd.Parameters.AddWithValue("@user_id", b.User_Id == Guid.Empty ? (object)DBNull.Value : b.User_Id);
            cmd.Parameters.AddWithValue("@dokument_art", b.DokumentArt);
            // Null texts are stored as empty strings rather than NULL.
            cmd.Parameters.AddWithValue("@titel", b.Titel ?? "");
            cmd.Parameters.AddWithValue("@inhalt", b.Inhalt ?? "");
            cmd.Parameters.AddWithValue("@reihenfolge", b.Reihenfolge);
            cmd.Parameters.AddWithValue("@aktiv", b.Aktiv);
        }

        public async Task LoeschenAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();

            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
DELETE FROM dbo.beleg_konditions_bausteine
WHERE id = @id AND firma_id = @firma_id;
";
            cmd.Parameters.AddWithValue("@id", id);
            // An id from another company matches nothing and the delete is silently a no-op.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<int> VorlagenAnlegenWennLeerAsync(DokumentArt art)
        {
            // Uses the unfiltered load, so even a document type that has only inactive blocks
            // counts as non-empty and gets no templates.
            var bestehende = await LadeAlleAsync(art);
            if (bestehende.Count > 0) return 0;

            var vorlagen = StandardKonditionsBausteine.Fuer(art);
            if (vorlagen.Count == 0) return 0;

            // Each template goes through Kopie() before AnlegenAsync, which then sets the company,
            // user and new id on the object it receives. Each insert opens its own connection and
            // runs separately, with no shared transaction. Example: three templates and no
            // existing blocks leads to three inserts and a return value of 3; one existing block
            // returns 0.
            foreach (var kopie in vorlagen) await AnlegenAsync(kopie.Kopie());
            return vorlagen.Count;
        }
    }
}
