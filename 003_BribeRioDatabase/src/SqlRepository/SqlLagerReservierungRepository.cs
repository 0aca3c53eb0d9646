/*
 * Handles order-bound stock reservations on SQL Server through two paths. Write operations build a
 * JSON order, stamp it with the company and, if absent, the user, and send it as the single
 * @auftrag parameter to a stored procedure; the text returned is parsed into a result object. Read
 * operations run parameterized SELECTs that are always filtered by the current company and map
 * each row into a model. Both paths treat SQL errors 208 (invalid object) and 2812 (missing
 * procedure) as "database not migrated yet": writes then return an OhneMigration result and reads
 * return an empty list, while every other SQL error propagates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using BribeRio.Database.Lager;
using BribeRio.SharedModels.Lager.Reservierung;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Server-Zugriff auf die auftragsgebundenen Lager-Reservierungen. Der
    /// Repository-Vertrag ist bewusst bedienungsunabhängig: WinForms und spätere
    /// Blazor-Seiten verwenden dieselben Methoden und dieselben SharedModels.
    /// </summary>
    public sealed class SqlLagerReservierungRepository : ILagerReservierungRepository
    {
        /// <summary>
        /// Called once per database call; each call opens its own connection and disposes it before
        /// returning.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call, so a change of the signed-in company takes effect without recreating
        /// the repository.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        private const int FehlerObjektFehlt = 208;
        private const int FehlerProzedurFehlt = 2812;
        /// <summary>
        /// Upper bound of product IDs per IN list in GetZuteilungenAsync, which keeps each query's
        /// parameter count bounded.
        /// </summary>
        private const int ParameterJeBlock = 500;

        public SqlLagerReservierungRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid?> userIdProvider)
        {
            // All three delegates are required; a null argument fails at construction rather than
            // on the first query.
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Erkennt den bewusst abwärtskompatiblen Zustand <b>vor</b> Migration 266: Tabelle oder
        /// Prozedur fehlen noch in der Datenbank.
        /// Hier wird ausschließlich der fehlende Tabellen-/
        /// Prozedurname behandelt; alle SQL-Fehler anderer Ursache bleiben sichtbar.
        /// </summary>
        internal static bool IstMigrationFehlt(SqlException ex) =>
            ex.Number == FehlerObjektFehlt || ex.Number == FehlerProzedurFehlt;

        public async Task<ReservierungsAbgleichErgebnis> AbgleichenAsync(ReservierungsAbgleichAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            // The order is stamped with context before sending; a null answer from RufeAsync marks
            // the missing migration, while any other text, even empty, is parsed.
            var json = MitKontext(AuftragsReservierungFormat.BaueAbgleich(auftrag));
            var antwort = await RufeAsync("dbo.AuftragReservierungAbgleichen", json);
            return antwort == null
                ? ReservierungsAbgleichErgebnis.OhneMigration()
                : AuftragsReservierungFormat.LiesAbgleich(antwort);
        }

        public async Task<VerkaufsBuchungsErgebnis> VerkaufBuchenAsync(VerkaufsBuchungsAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            var json = MitKontext(AuftragsReservierungFormat.BaueVerkauf(auftrag));
            // Same flow as AbgleichenAsync, against dbo.LagerVerkaufBuchen.
            var antwort = await RufeAsync("dbo.LagerVerkaufBuchen", json);
            return antwort == null
                ? VerkaufsBuchungsErgebnis.OhneMigration()
                : AuftragsReservierungFormat.LiesVerkauf(antwort);
        }

        public async Task<VerkaufsBuchungsErgebnis> KorrekturRueckgabeBuchenAsync(
            VerkaufsBuchungsAuftrag auftrag,
            int rechnungNr,
            IReadOnlyDictionary<int, int> rueckgabe)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            // rechnungNr and rueckgabe go into the JSON unchecked here; only auftrag is tested for
            // null.
            var json = MitKontext(AuftragsReservierungFormat.BaueKorrekturRueckgabe(auftrag, rechnungNr, rueckgabe));
            var antwort = await RufeAsync("dbo.LagerKorrekturRueckgabeBuchen", json);
            return antwort == null
                ? VerkaufsBuchungsErgebnis.OhneMigration()
                : AuftragsReservierungFormat.LiesVerkauf(antwort);
        }

        public async Task<ReservierungsAusgleichErgebnis> AusgleichenAsync(ReservierungsAusgleichAuftrag auftrag)
        {
            ArgumentNullException.ThrowIfNull(auftrag);
            var json = MitKontext(AuftragsReservierungFormat.BaueAusgleich(auftrag));
            var antwort = await RufeAsync("dbo.AuftragReservierungenAusgleichen", json);
            return antwort == null
                ? ReservierungsAusgleichErgebnis.OhneMigration()
                : AuftragsReservierungFormat.LiesAusgleich(antwort);
        }

        /// <summary>
        /// Setzt die Firma immer aus dem Kontext ein; den angemeldeten Benutzer nur dann,
        /// wenn der Auftrag noch keinen Benutzer enthält.
        /// </summary>
        private JObject MitKontext(JObject auftrag)
        {
            // Any firma_id already in the order is overwritten, so a caller cannot book for
            // another company.
            auftrag["firma_id"] = _firmaIdProvider();
            var body = auftrag["benutzer_id"];
            // A missing key and an explicit JSON null are both treated as "no user set".
            if (body == null || body.Type == JTokenType.Null)
            {
                var benutzerId = _userIdProvider();
                // If the provider yields null or Guid.Empty, benutzer_id stays absent rather than
                // being written as an empty value.
                if (benutzerId.HasValue && benutzerId.Value != Guid.Empty)
                    auftrag["benutzer_id"] = benutzerId.Value.ToString("D");
            }
            return auftrag;
        }

        private async Task<string?> RufeAsync(string prozedur, JObject auftrag)
        {
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = prozedur;
                // Sixty seconds for the procedure, regardless of the connection's default.
                cmd.CommandTimeout = 60;
                cmd.Parameters.Add(new SqlParameter("@auftrag", SqlDbType.NVarChar, -1)
                {
                    Value = AuftragsReservierungFormat.AlsText(auftrag)
                });

                // The answer may span several rows; the first column of each row is appended in
                // order and NULL cells are skipped, so two rows "ab" and "cd" give "abcd", and no
                // rows give an empty string rather than null.
                var text = new System.Text.StringBuilder();
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    if (!reader.IsDBNull(0)) text.Append(reader.GetString(0));
                }
                // An empty string here is a real answer; only the catch below returns null.
                return text.ToString();
            }
            catch (SqlException ex) when (IstMigrationFehlt(ex))
            {
                // Migration 266 ist noch nicht angewendet; null meldet dem Aufrufer
                // den fehlenden Datenbankstand.
                return null;
            }
        }

        /// <summary>
        /// Lädt die Reservierungen eines Belegs. Fehlt die Tabelle noch (vor Migration 266),
        /// ist das Ergebnis leer; SQL-Fehler anderer Ursache bleiben sichtbar.
        /// </summary>
        public async Task<IReadOnlyList<AuftragReservierung>> GetFuerBelegAsync(string belegTyp, string belegNummer)
        {
            // Blank type or number returns an empty list without a database call; other values are
            // trimmed before use.
            if (string.IsNullOrWhiteSpace(belegTyp) || string.IsNullOrWhiteSpace(belegNummer)) return Array.Empty<AuftragReservierung>();
            return await LiesAsync<AuftragReservierung>(
                @"
SELECT * FROM dbo.auftrag_reservierungen
 WHERE firma_id = @firma_id AND beleg_typ = @beleg_typ AND beleg_nummer = @beleg_nummer
 ORDER BY position_index, id;", cmd =>
                {
                    cmd.Parameters.AddWithValue("@beleg_typ", belegTyp.Trim());
                    cmd.Parameters.AddWithValue("@beleg_nummer", belegNummer.Trim());
                });
        }

        public async Task<IReadOnlyList<AuftragReservierung>> GetFuerProduktAsync(int produktId, bool nurAktive = true)
        {
            // Zero or negative IDs short-circuit to an empty list. With nurAktive false,
            // @nur_aktive is 0 and the SQL condition also matches inactive rows.
            if (produktId <= 0) return Array.Empty<AuftragReservierung>();
            return await LiesAsync<AuftragReservierung>(
                @"
SELECT * FROM dbo.auftrag_reservierungen
 WHERE firma_id = @firma_id AND produkt_id = @produkt_id AND (@nur_aktive = 0 OR aktiv = 1)
 ORDER BY prioritaet_datum, id;", cmd =>
                {
                    cmd.Parameters.AddWithValue("@produkt_id", produktId);
                    cmd.Parameters.AddWithValue("@nur_aktive", nurAktive);
                });
        }

        public async Task<IReadOnlyList<AuftragReservierung>> GetAktiveAsync()
        {
            // The empty callback adds nothing; LiesAsync still supplies @firma_id.
            return await LiesAsync<AuftragReservierung>(
                @"
SELECT * FROM dbo.auftrag_reservierungen
 WHERE firma_id = @firma_id AND aktiv = 1
 ORDER BY id;", _ => { });
        }

        public async Task<IReadOnlyList<AuftragReservierungZuteilung>> GetZuteilungenAsync(
            IReadOnlyCollection<int>? produktIds = null)
        {
            // A null argument means "all products of the company"; an empty collection instead
            // yields an empty list with no query, because the loop below never runs.
            if (produktIds == null)
            {
                return await LiesAsync<AuftragReservierungZuteilung>(
                    @"
SELECT * FROM dbo.auftrag_reservierung_zuteilungen WHERE firma_id = @firma_id ORDER BY produkt_id, lagerort_id, id;", _ => { });
            }
            // IDs of zero or below and duplicates are dropped, so { 5, 5, 0 } queries only 5.
            var ids = produktIds.Where(i => i > 0).Distinct().ToList();
            var ergebnis = new List<AuftragReservierungZuteilung>();
            // Example: 1200 IDs give three queries with 500, 500 and 200 parameters, and results
            // are appended block by block, so ordering holds within each block only.
            for (var start = 0; start < ids.Count; start += ParameterJeBlock)
            {
                var block = ids.Skip(start).Take(ParameterJeBlock).ToList();
                // Parameter names restart at @p0 in every block; only names, never values, enter
                // the SQL text.
                var parameter = string.Join(", ", block.Select((_, i) => "@p" + i));
                ergebnis.AddRange(await LiesAsync<AuftragReservierungZuteilung>(
                    @"
SELECT * FROM dbo.auftrag_reservierung_zuteilungen
 WHERE firma_id = @firma_id AND produkt_id IN (" + parameter + @") ORDER BY produkt_id, lagerort_id, id;", cmd =>
                    {
                        // Each block[i] is bound to the @p{i} name generated above, so names and
                        // values line up by index.
                        for (var i = 0; i < block.Count; i++) cmd.Parameters.AddWithValue("@p" + i, block[i]);
                    }));
            }
            return ergebnis;
        }

        public async Task<IReadOnlyList<AuftragReservierungProtokoll>> GetProtokollAsync(
            int? produktId = null,
            string? belegTyp = null,
            string? belegNummer = null,
            int limit = 200)
        {
            return await LiesAsync<AuftragReservierungProtokoll>(
                @"
SELECT TOP (@limit) * FROM dbo.auftrag_reservierung_protokoll
 WHERE firma_id = @firma_id
   AND (@produkt_id IS NULL OR produkt_id = @produkt_id)
   AND (@beleg_typ IS NULL OR beleg_typ = @beleg_typ)
   AND (@beleg_nummer IS NULL OR beleg_nummer = @beleg_nummer)
 ORDER BY zeitpunkt_utc DESC, id DESC;", cmd =>
                {
                    // Limit 0 becomes 1 and 10000 becomes 5000.
                    cmd.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 5000));
                    // A null filter is sent as DBNull, which makes its "IS NULL OR" clause true
                    // and disables that filter. Trimming leaves whitespace-only strings as empty
                    // strings, not null, so they still filter.
                    cmd.Parameters.AddWithValue("@produkt_id", (object?)produktId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@beleg_typ", (object?)belegTyp?.Trim() ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@beleg_nummer", (object?)belegNummer?.Trim() ?? DBNull.Value);
                });
        }

        private async Task<List<T>> LiesAsync<T>(string sql, Action<SqlCommand> parameter)
            where T : new()
        {
            // The company is read once before connecting and bound as @firma_id ahead of the
            // caller's parameters, so every SELECT here can rely on it.
            var firmaId = _firmaIdProvider();
            try
            {
                await using var con = _connectionFactory();
                await con.OpenAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                // The callback adds only the query-specific parameters.
                parameter(cmd);
                var liste = new List<T>();
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync()) liste.Add(SqlModelMapper.Map<T>(reader));
                return liste;
            }
            catch (SqlException ex) when (IstMigrationFehlt(ex))
            {
                // A missing table or object yields an empty list, the same as a query with no
                // matching rows.
                return new List<T>();
            }
        }
    }
}
