/*
 * Keeps per-company condition text blocks for sales and purchase documents in
 * dbo.beleg_konditions_bausteine, using plain ADO.NET commands that each open their own connection
 * from the factory. The company id is taken from the provider on each call and is used in every
 * filter and insert, so reads, updates and deletes only touch the current company's rows. Both
 * load methods share one query with an optional active-only filter, while create and update share
 * one parameter-filling routine. Template seeding loads first and only creates copies when the
 * document type has no blocks yet.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Enums;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Vorgefertigte Verkaufs- und Einkaufsbedingungen je Firma auf
    /// dbo.beleg_konditions_bausteine.
    /// </summary>
    public class SqlBelegKonditionenRepository : IBelegKonditionenRepository
    {
        /// <summary>
        /// The three providers are called per operation rather than once, so the company and user
        /// id reflect the caller's state at the time of each query.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        public SqlBelegKonditionenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory
                ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider
                ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider
                ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// The column order must match the ordinal reads in Lies; changing one requires changing
        /// the other.
        /// </summary>
        private const string Spalten =
            "id, firma_id, user_id, dokument_art, titel, inhalt, reihenfolge, aktiv";

        public Task<List<BelegKonditionsBaustein>> LadeAlleAsync(DokumentArt art)
            => LadeAsync(art, false);

        public Task<List<BelegKonditionsBaustein>> LadeAktiveAsync(DokumentArt art)
            => LadeAsync(art, true);

        /// <summary>
        /// Only a fixed literal is spliced into the SQL for the active filter; company and document
        /// type are still bound as parameters. Returns an empty list when nothing matches.
        /// </summary>
        private async Task<List<BelegKonditionsBaustein>> LadeAsync(
            DokumentArt art, bool nurAktive)
        {
            var liste = new List<BelegKonditionsBaustein>();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // reihenfolge zuerst, dann Titel.
            cmd.CommandText = $@"
SELECT {Spalten}
FROM dbo.beleg_konditions_bausteine
WHERE firma_id = @firma_id AND dokument_art = @dokument_art
      {(nurAktive ? "AND aktiv = 1" : "")}
ORDER BY reihenfolge ASC, titel ASC;
";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // The enum is stored as its integer value, so a document type with value 2 matches
            // dokument_art = 2.
            cmd.Parameters.AddWithValue("@dokument_art", (int)art);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) liste.Add(Lies(r));
            return liste;
        }

        /// <summary>
        /// A NULL user becomes Guid.Empty, a NULL title or content becomes an empty string, and a
        /// NULL aktiv becomes false.
        /// </summary>
        private static BelegKonditionsBaustein Lies(System.Data.Common.DbDataReader r) => new()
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
            if (baustein is null) throw new ArgumentNullException(nameof(baustein));
            // Overwrites whatever company the caller set, so a block is always created for the
            // current company.
            baustein.FirmaID = _firmaIdProvider();
            // The user id is only set when the provider returns one; otherwise the block keeps its
            // existing User_Id, which Fuelle writes as NULL if it is Guid.Empty.
            if (_userIdProvider() is { } uid) baustein.User_Id = uid;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
INSERT INTO dbo.beleg_konditions_bausteine (firma_id, user_id, dokument_art, titel, inhalt, reihenfolge, aktiv)
OUTPUT INSERTED.id
VALUES (@firma_id, @user_id, @dokument_art, @titel, @inhalt, @reihenfolge, @aktiv);
";
            Fuelle(cmd, baustein);
            var neu = await cmd.ExecuteScalarAsync();
            // The generated id is copied back into the passed object, and that same object is
            // returned.
            if (neu is not null && int.TryParse(neu.ToString(), out var id)) baustein.ID = id;
            return baustein;
        }

        public async Task<BelegKonditionsBaustein> AktualisierenAsync(BelegKonditionsBaustein baustein)
        {
            if (baustein is null) throw new ArgumentNullException(nameof(baustein));
            baustein.FirmaID = _firmaIdProvider();

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // user_id is not in the SET list, so an update keeps the stored user even though
            // Fuelle also binds @user_id.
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
            cmd.Parameters.AddWithValue("@id", baustein.ID);
            // The affected row count is ignored: an unknown id or one belonging to another company
            // changes nothing, and the object is still returned.
            await cmd.ExecuteNonQueryAsync();
            return baustein;
        }

        private void Fuelle(SqlCommand cmd, BelegKonditionsBaustein b)
        {
            cmd.Parameters.AddWithValue("@firma_id", b.FirmaID);
            // Guid.Empty stands for no user and is written as NULL, mirroring the read in Lies.
            cmd.Parameters.AddWithValue("@user_id", b.User_Id == Guid.Empty ? DBNull.Value : (object)b.User_Id);
            cmd.Parameters.AddWithValue("@dokument_art", b.DokumentArt);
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
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // As with the update, deleting an unknown or foreign id affects no rows and raises no
            // error.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the number of templates created, or 0 when blocks of any activity state already
        /// exist for the type or no templates are defined for it.
        /// </summary>
        public async Task<int> VorlagenAnlegenWennLeerAsync(DokumentArt art)
        {
            var vorhanden = await LadeAlleAsync(art);
            if (vorhanden.Count > 0) return 0;

            var vorlagen = StandardKonditionsBausteine.Fuer(art);
            if (vorlagen.Count == 0) return 0;

            // AnlegenAsync sets FirmaID, User_Id and ID on the object it receives, so each insert
            // is given the result of Kopie rather than the template itself.
            foreach (var b in vorlagen)
                await AnlegenAsync(b.Kopie());

            return vorlagen.Count;
        }
    }
}
