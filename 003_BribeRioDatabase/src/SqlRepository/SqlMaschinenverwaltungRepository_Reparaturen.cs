/*
 * Reads repairs and their Laufkarten from SQL Server for the company returned by _firmaIdProvider.
 * Every method opens its own connection from _connectionFactory and runs one parameterized query
 * filtered by that company id. It maps each row with SqlModelMapper.Map, and the using
 * declarations dispose the reader, command and connection when the method ends. Repairs are found
 * directly, by machine, by source document, or through MV_ReparaturLaufkarten joined on company
 * and reparatur_id. Lookups by a Laufkarte number string pass it through NormalisiereLaufkartenNr
 * first.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository
{
    public partial class SqlMaschinenverwaltungRepository
    {
        /// <summary>
        /// Alle Reparaturen der aktuellen Firma, neueste zuerst.
        /// </summary>
        public async Task<ObservableCollection<Reparatur>> GetReparaturenAsync()
        {
            // The rows are gathered in a List and copied into the ObservableCollection only at the
            // end, so the collection is complete when the caller first sees it.
            var list = new List<Reparatur>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Newest report first; rows with the same gemeldet_am have no defined order among
            // themselves.
            cmd.CommandText = "SELECT * FROM dbo.MV_Reparaturen WHERE firma_id = @firma_id ORDER BY gemeldet_am DESC;";
            // _firmaIdProvider is called on every query, so each call uses whatever company id it
            // returns at that moment.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Reparatur>(r));
            return new ObservableCollection<Reparatur>(list);
        }

        /// <summary>
        /// Alle Reparaturen einer bestimmten Maschine.
        /// </summary>
        public async Task<List<Reparatur>> GetReparaturenByMaschineAsync(int maschineId)
        {
            var list = new List<Reparatur>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Both filters apply, so a machine id that belongs to another company yields an empty
            // list.
            cmd.CommandText = "SELECT * FROM dbo.MV_Reparaturen WHERE firma_id = @firma_id AND maschine_id = @maschine_id ORDER BY gemeldet_am DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@maschine_id", maschineId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Reparatur>(r));
            return list;
        }

        /// <summary>
        /// Alle Reparatur-Zeilen, die aus einem bestimmten Quelldokument
        /// stammen, sortiert nach teil_nummer.
        /// </summary>
        public async Task<List<Reparatur>> GetReparaturenByQuelleDokumentAsync(int dokumentId)
        {
            var list = new List<Reparatur>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // teil_nummer orders the rows of the document, and id breaks ties so rows with equal
            // teil_nummer come back in a repeatable order.
            cmd.CommandText =
                "SELECT * FROM dbo.MV_Reparaturen " +
                "WHERE firma_id = @firma_id AND quelle_dokument_id = @dok_id " +
                "ORDER BY teil_nummer, id;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@dok_id", dokumentId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(SqlModelMapper.Map<Reparatur>(r));
            return list;
        }

        public async Task<List<string>> GetLaufkartenNummernAsync(int jahr)
        {
            var list = new List<string>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // There is no ORDER BY and no normalization here: numbers come back as stored, in the
            // order the server returns them.
            cmd.CommandText =
                @"SELECT laufkarten_nr
                                FROM dbo.MV_ReparaturLaufkarten
                                WHERE firma_id = @firma_id
                                  AND jahr = @jahr;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr", jahr);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // NULL numbers are skipped, so the list can be shorter than the number of matching
                // rows.
                if (!r.IsDBNull(0))
                    list.Add(r.GetString(0));
            }

            return list;
        }

        public async Task<List<string>> GetReparaturOrdnerAsync()
        {
            var list = new List<string>();
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // DISTINCT together with the NULL and empty-string filter yields each non-empty folder
            // name once, sorted by the column's collation.
            cmd.CommandText =
                @"SELECT DISTINCT ordner FROM dbo.MV_Reparaturen
                                WHERE firma_id = @firma_id AND ordner IS NOT NULL AND ordner <> ''
                                ORDER BY ordner;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                if (!r.IsDBNull(0))
                    list.Add(r.GetString(0));
            }

            return list;
        }

        /// <summary>
        /// Einzelne Reparatur per Id (Firma-Filter eingebaut).
        /// </summary>
        public async Task<Reparatur?> GetReparaturByIdAsync(int id)
        {
            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Because firma_id is part of the filter, an id of another company returns null just
            // like an unknown id.
            cmd.CommandText = "SELECT TOP 1 * FROM dbo.MV_Reparaturen WHERE id = @id AND firma_id = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? SqlModelMapper.Map<Reparatur>(r) : null;
        }

        public async Task<Reparatur?> GetReparaturByLaufkartenNrAsync(string laufkartenNr)
        {
            // Null, empty or whitespace input returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(laufkartenNr))
                return null;

            // The normalized value is what gets compared with laufkarten_nr, so a stored number
            // only matches in that same form.
            laufkartenNr = NormalisiereLaufkartenNr(laufkartenNr);

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // The join requires the same firma_id on both sides. If several Laufkarten match, TOP
            // 1 without ORDER BY returns whichever row the server picks.
            cmd.CommandText = @"
SELECT TOP 1 r.*
FROM dbo.MV_Reparaturen r
INNER JOIN dbo.MV_ReparaturLaufkarten k
    ON k.firma_id = r.firma_id
   AND k.reparatur_id = r.id
WHERE r.firma_id = @firma_id
  AND k.laufkarten_nr = @laufkarten_nr;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@laufkarten_nr", laufkartenNr);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync()
                ? SqlModelMapper.Map<Reparatur>(r)
                : null;
        }

        public async Task<Reparatur?> GetReparaturByLaufkartenLfdNrAsync(int jahr, int lfdNr)
        {
            // A zero or negative year or running number returns null without a query; for example,
            // (0, 5) never reaches the database.
            if (jahr <= 0 || lfdNr <= 0)
                return null;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Year and lfd_nr select the Laufkarte, and the repair it points to via reparatur_id
            // is returned.
            cmd.CommandText = @"
SELECT TOP 1 r.*
FROM dbo.MV_Reparaturen r
INNER JOIN dbo.MV_ReparaturLaufkarten k
    ON k.firma_id = r.firma_id
   AND k.reparatur_id = r.id
WHERE r.firma_id = @firma_id
  AND k.jahr = @jahr
  AND k.lfd_nr = @lfd_nr;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr", jahr);
            cmd.Parameters.AddWithValue("@lfd_nr", lfdNr);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync()
                ? SqlModelMapper.Map<Reparatur>(r)
                : null;
        }

        public async Task<ReparaturLaufkarte?> GetLaufkarteByNummerAsync(string laufkartenNr)
        {
            if (string.IsNullOrWhiteSpace(laufkartenNr))
                return null;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                @"SELECT TOP 1 * FROM dbo.MV_ReparaturLaufkarten
WHERE firma_id = @firma_id AND laufkarten_nr = @laufkarten_nr;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // This uses the same normalization as GetReparaturByLaufkartenNrAsync, so both methods
            // compare against the same value. This method returns the Laufkarte row itself rather
            // than its repair.
            cmd.Parameters.AddWithValue("@laufkarten_nr", NormalisiereLaufkartenNr(laufkartenNr));

            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync()
                ? SqlModelMapper.Map<ReparaturLaufkarte>(r)
                : null;
        }

        public async Task<ReparaturLaufkarte?> GetLaufkarteByLfdNrAsync(int jahr, int lfdNr)
        {
            // This has the same guard as GetReparaturByLaufkartenLfdNrAsync: non-positive inputs
            // return null without connecting.
            if (jahr <= 0 || lfdNr <= 0)
                return null;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            cmd.CommandText =
                @"SELECT TOP 1 * FROM dbo.MV_ReparaturLaufkarten
WHERE firma_id = @firma_id AND jahr = @jahr AND lfd_nr = @lfd_nr;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jahr", jahr);
            cmd.Parameters.AddWithValue("@lfd_nr", lfdNr);

            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync()
                ? SqlModelMapper.Map<ReparaturLaufkarte>(r)
                : null;
        }

        /// <summary>
        /// Alle Laufkarten einer Reparatur.
        /// </summary>
        public async Task<List<ReparaturLaufkarte>> GetReparaturLaufkartenAsync(int reparaturId)
        {
            var list = new List<ReparaturLaufkarte>();
            // A non-positive id returns the empty list without opening a connection.
            if (reparaturId <= 0)
                return list;

            using var con = _connectionFactory();
            await con.OpenAsync();
            using var cmd = con.CreateCommand();
            // Newest first; id DESC orders Laufkarten that share the same erstellt_am.
            cmd.CommandText =
                @"
SELECT *
FROM dbo.MV_ReparaturLaufkarten
WHERE firma_id = @firma_id
  AND reparatur_id = @reparatur_id
ORDER BY erstellt_am DESC, id DESC;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@reparatur_id", reparaturId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                list.Add(SqlModelMapper.Map<ReparaturLaufkarte>(reader));
            return list;
        }
    }
}
