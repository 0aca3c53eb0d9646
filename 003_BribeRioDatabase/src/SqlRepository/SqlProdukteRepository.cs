/*
 * Reads and writes products in dbo.Produkte through a connection factory, opening a new connection
 * per call. Firm-scoped reads go through LeseProdukteAsync and targeted updates through
 * AendereAsync, and both add the firma_id condition. Column names come from Spalte, which reads
 * Produkt's attributes. Id lists are split into chunks of 200 parameters. Full inserts and updates
 * use SqlAutoCommandBuilder plans filled with the firm and user from GetCtx. The website methods
 * use the same table without a firm filter and find rows by id or article number.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur.Kampagne;
using BribeRio.SharedModels.Web;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Repository für Produkte im lokalen SQL Server, wie ProdukteRepository es über Supabase tut.
    /// Jede Abfrage filtert auf firma_id; die Website-Sicht liest dieselbe Tabelle dbo.Produkte ohne
    /// Firmenfilter, die Website-Bewertungen dbo.WebEbayFeedbackEntries.
    /// </summary>
    public class SqlProdukteRepository : IProdukteRepository, IVersandProduktZugriff
    {
        private const string Tabelle = "Produkte";
        private const string TblWebBewertungen = "WebEbayFeedbackEntries";

        /// <summary>
        /// Each call creates and disposes its own connection, so no connection is shared between
        /// methods.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        private readonly SqlAutoCommandBuilder _builder = new();
        private readonly Func<int> _firmaIdProvider;
        private readonly Func<Guid?> _userIdProvider;

        public SqlProdukteRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid?> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>Schreibende Methoden brauchen Firma und Benutzer.</summary>
        private SqlAutoCommandBuilder.SqlRepoContext GetCtx()
        {
            // The firm id is taken unchecked. Only a null user throws, and Guid.Empty is accepted
            // here.
            var firma_id = _firmaIdProvider();
            var userId = _userIdProvider();
            if (userId is null)
                throw new InvalidOperationException(
                    "Kein UserId im Local-Context gesetzt. " +
                    "Nach Login muss Db.CurrentBenutzerFirma/User gesetzt werden.");
            return new SqlAutoCommandBuilder.SqlRepoContext(firma_id, userId.Value);
        }

        /// <summary>Spaltenname einer Produkt-Eigenschaft aus [Column]/[PrimaryKey], in Klammern.</summary>
        private static string Spalte(string eigenschaft)
        {
            // Takes the Column attribute first, then the PrimaryKey attribute. An unknown property
            // name falls back to the name itself. A "]" in the name is doubled so the bracketed
            // identifier stays valid.
            var p = typeof(Produkt).GetProperty(eigenschaft);
            var name = p?.GetCustomAttribute<Supabase.Postgrest.Attributes.ColumnAttribute>()?.ColumnName
                ?? p?.GetCustomAttribute<Supabase.Postgrest.Attributes.PrimaryKeyAttribute>()?.ColumnName
                ?? eigenschaft;
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>Trimmt die Artikelnummer und wirft bei leerer, wie ProdukteRepository.</summary>
        private static void EnsureArtikelNr(Produkt produkt)
        {
            // Null becomes empty and surrounding spaces are removed on the object itself, so
            // callers see the trimmed value afterwards.
            produkt.ArtikelNr = produkt.ArtikelNr?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(produkt.ArtikelNr))
                throw new InvalidOperationException("Produkt kann nicht ohne Artikelnr. gespeichert werden.");
        }

        /// <summary>
        /// The caller owns the returned open connection and disposes it.
        /// </summary>
        private async Task<SqlConnection> OeffneAsync()
        {
            var con = _connectionFactory();
            await con.OpenAsync().ConfigureAwait(false);
            return con;
        }

        /// <summary>
        /// Maps each row of the reader through SqlModelMapper until the reader is exhausted.
        /// </summary>
        private static async Task<List<T>> LeseAsync<T>(SqlCommand cmd) where T : new()
        {
            var result = new List<T>();
            await using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await r.ReadAsync().ConfigureAwait(false))
                result.Add(SqlModelMapper.Map<T>(r));
            return result;
        }

        /// <summary>Liest Produkte der Firma; where wird an "firma_id = @firma_id" angehängt.</summary>
        private async Task<List<Produkt>> LeseProdukteAsync(string select, string where, string orderBy, Action<SqlCommand>? parameter = null)
        {
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            // where must begin with " AND" and orderBy with a space. Example: GetProduktByIdAsync
            // produces "SELECT TOP 1 * ... WHERE <firm column> = @firma_id AND <id column> =
            // @id;".
            cmd.CommandText = $"SELECT {select} FROM dbo.[{Tabelle}] WHERE {Spalte(nameof(Produkt.FirmaID))} = @firma_id{where}{orderBy};";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // Extra parameters are added after @firma_id, so they may use any other name.
            parameter?.Invoke(cmd);
            return await LeseAsync<Produkt>(cmd);
        }

        /// <summary>
        /// Führt ein UPDATE auf Produkten der Firma aus; bedingung setzt die Parameter und liefert
        /// die Bedingung neben firma_id. Gibt die Zahl geänderter Zeilen zurück.
        /// </summary>
        private async Task<int> AendereAsync(string set, Func<SqlCommand, string> bedingung)
        {
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            // @jetzt is always added, as local time, but only set clauses that mention it use it.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@jetzt", DateTime.Now);
            // bedingung runs while the text is built and adds its own parameters, so they exist
            // before execution.
            cmd.CommandText = $"UPDATE dbo.[{Tabelle}] SET {set} WHERE {Spalte(nameof(Produkt.FirmaID))} = @firma_id AND {bedingung(cmd)};";
            return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>Bedingung "id = @id" für ein Produkt.</summary>
        private static Func<SqlCommand, string> NachId(int produktId, Action<SqlCommand> parameter) => cmd =>
        {
            // The caller's parameters come first, then @id. Callers must not use the name @id
            // themselves.
            parameter(cmd);
            cmd.Parameters.AddWithValue("@id", produktId);
            return $"{Spalte(nameof(Produkt.ProduktID))} = @id";
        };

        /// <summary>Bedingung "id IN (...)" für mehrere Produkte.</summary>
        private static Func<SqlCommand, string> NachIds(IEnumerable<int> ids, Action<SqlCommand> parameter) => cmd =>
        {
            parameter(cmd);
            // The ids are read here when the command is built. All callers pass chunks from a
            // non-empty list, so the IN list is never empty.
            return $"{Spalte(nameof(Produkt.ProduktID))} IN ({IdListe(cmd, ids)})";
        };

        /// <summary>Parameter @id0..@idN für eine IN-Liste.</summary>
        private static string IdListe(SqlCommand cmd, IEnumerable<int> ids)
        {
            var namen = new List<string>();
            foreach (var id in ids)
            {
                // Names count from zero. Example: ids 5, 9, 12 become @id0, @id1, @id2 and return
                // "@id0,@id1,@id2".
                var name = "@id" + namen.Count;
                cmd.Parameters.AddWithValue(name, id);
                namen.Add(name);
            }
            return string.Join(",", namen);
        }

        /// <summary>
        /// Property names, turned into column names by Spalte.
        /// </summary>
        private const string Suchspalten = "Bezeichnung,ArtikelNr,Hersteller,HerstellerNummer,EAN,Barcode";

        /// <summary>LIKE-Suche über dieselben Felder wie ProduktSuchfilter in ProdukteRepository.</summary>
        private static string Suchbedingung(SqlCommand cmd, string? search)
        {
            // A blank search adds neither a condition nor the @s parameter. Otherwise the trimmed
            // text is wrapped in % for a contains match.
            if (string.IsNullOrWhiteSpace(search)) return "";
            cmd.Parameters.AddWithValue("@s", "%" + search.Trim() + "%");
            // Example: "abc" produces " AND (<Bezeichnung column> LIKE @s OR ...)" across all six
            // columns, with @s set to "%abc%".
            return " AND (" + string.Join(" OR ", Suchspalten.Split(',').Select(s => Spalte(s) + " LIKE @s")) + ")";
        }

        public async Task<ObservableCollection<Produkt>> GetProdukteAsync()
            => new ObservableCollection<Produkt>(await LeseProdukteAsync("*", "", $" ORDER BY {Spalte(nameof(Produkt.ProduktID))}"));

        public Task<List<Produkt>> GetProdukteFuerExportAsync()
            => LeseProdukteAsync("*", "", $" ORDER BY {Spalte(nameof(Produkt.ProduktID))}");

        public async Task<Produkt?> GetProduktByIdAsync(int id)
            => (await LeseProdukteAsync("TOP 1 *", $" AND {Spalte(nameof(Produkt.ProduktID))} = @id", "",
                cmd => cmd.Parameters.AddWithValue("@id", id))).FirstOrDefault();

        public async Task<IReadOnlyDictionary<int, ProduktPreisNetto>> GetProduktPreiseByIdsAsync(IEnumerable<int> produktIds)
        {
            // Null input counts as empty, and Distinct keeps a repeated id from adding a second
            // parameter. Each chunk of up to 200 ids uses its own connection.
            var ids = produktIds?.Distinct().ToList() ?? new List<int>();
            var preise = new Dictionary<int, ProduktPreisNetto>();
            foreach (var chunk in ids.Chunk(200))
            {
                await using var con = await OeffneAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText = $"SELECT * FROM dbo.[{Tabelle}] WHERE {Spalte(nameof(Produkt.FirmaID))} = @firma_id AND {Spalte(nameof(Produkt.ProduktID))} IN ({IdListe(cmd, chunk)});";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                foreach (var p in await LeseAsync<Produkt>(cmd))
                    if (p.ProduktID is int id)
                        preise[id] = new ProduktPreisNetto(p.EinkaufspreisNetto, p.VerkaufspreisNetto);
            }
            return preise;
        }

        public async Task<Produkt> AddProduktAsync(Produkt produkt)
        {
            if (produkt is null) throw new ArgumentNullException(nameof(produkt));
            // Both dates are set to local time before the insert and stay on the returned object.
            produkt.Erstelldatum = DateTime.Now;
            produkt.Aenderungsdatum = DateTime.Now;

            await using var con = await OeffneAsync();
            // GetCtx runs after the connection is opened. If it throws, await using still disposes
            // the connection.
            var ctx = GetCtx();
            var plan = await _builder.BuildInsertAsync<Produkt>(con, Tabelle);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            plan.FillParams(cmd, produkt, ctx);
            // The insert's scalar result becomes the product id. The firm and user from the
            // context are then copied onto the object.
            produkt.ProduktID = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            produkt.FirmaID = ctx.firma_id;
            produkt.User_Id = ctx.UserId;
            return produkt;
        }

        public async Task<bool> UpdateProduktAsync(Produkt produkt)
        {
            if (produkt is null) throw new ArgumentNullException(nameof(produkt));
            // The article number is trimmed and checked before any connection is opened. A blank
            // one throws.
            EnsureArtikelNr(produkt);
            produkt.Aenderungsdatum = DateTime.Now;

            await using var con = await OeffneAsync();
            var ctx = GetCtx();
            var plan = await _builder.BuildUpdateAsync<Produkt>(con, Tabelle);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // A null ProduktID is passed as 0. The method returns true only if at least one row
            // changed.
            plan.FillParams(cmd, produkt, ctx, produkt.ProduktID ?? 0);
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        public async Task<bool> DeleteProduktAsync(Produkt produkt)
        {
            // A null product or an id of 0 or less returns false without a query.
            if (produkt?.ProduktID is not int id || id <= 0) return false;
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            // The firm condition means an id from another firm deletes nothing and gives false.
            cmd.CommandText = $"DELETE FROM dbo.[{Tabelle}] WHERE {Spalte(nameof(Produkt.ProduktID))} = @id AND {Spalte(nameof(Produkt.FirmaID))} = @firma_id;";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            return await cmd.ExecuteNonQueryAsync() > 0;
        }

        /// <summary>
        /// Wie ProdukteRepository: Varianten blockieren, sonst erst die Bestandszeilen, dann das
        /// Produkt löschen; ein Fehler danach kommt als ProduktLoeschFehler.
        /// </summary>
        public async Task<ProduktLoeschErgebnis> DeleteProduktMitBestandAsync(Produkt produkt)
        {
            if (produkt?.ProduktID is not int produktId || produktId <= 0)
                return ProduktLoeschErgebnis.Fehlt;
            int firmaId = _firmaIdProvider();

            await using var con = await OeffneAsync();
            await using (var cmd = con.CreateCommand())
            {
                // One round trip returns two counts: whether the product exists in this firm, and
                // how many products name it as VaterProduktId. The variant count has no firm
                // condition.
                cmd.CommandText = $@"
SELECT
    (SELECT COUNT(*) FROM dbo.[{Tabelle}] WHERE {Spalte(nameof(Produkt.FirmaID))} = @firma_id AND {Spalte(nameof(Produkt.ProduktID))} = @id),
    (SELECT COUNT(*) FROM dbo.[{Tabelle}] WHERE {Spalte(nameof(Produkt.VaterProduktId))} = @id);";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@id", produktId);
                await using var r = await cmd.ExecuteReaderAsync();
                await r.ReadAsync();
                // A missing product gives Fehlt. Existing variants give HatVarianten with their
                // count. In both cases nothing is deleted.
                if (r.GetInt32(0) == 0) return ProduktLoeschErgebnis.Fehlt;
                if (r.GetInt32(1) > 0) return new ProduktLoeschErgebnis(ProduktLoeschStatus.HatVarianten, r.GetInt32(1));
            }

            await using (var cmd = con.CreateCommand())
            {
                // The stock rows and the product are deleted by separate statements. If the
                // product delete then fails, the stock rows are already gone.
                cmd.CommandText = "DELETE FROM dbo.[lagerbestaende] WHERE firma_id = @firma_id AND produkt_id = @id;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@id", produktId);
                await cmd.ExecuteNonQueryAsync();
            }

            try
            {
                await using var cmd = con.CreateCommand();
                cmd.CommandText = $"DELETE FROM dbo.[{Tabelle}] WHERE {Spalte(nameof(Produkt.FirmaID))} = @firma_id AND {Spalte(nameof(Produkt.ProduktID))} = @id;";
                cmd.Parameters.AddWithValue("@firma_id", firmaId);
                cmd.Parameters.AddWithValue("@id", produktId);
                // A product that was present at the check but removes no row here is turned into
                // an exception, which the catch below wraps.
                if (await cmd.ExecuteNonQueryAsync() == 0)
                    throw new InvalidOperationException("Der Artikel ist nach dem Löschen noch vorhanden.");
            }
            catch (Exception ex)
            {
                // Every failure of the product delete, including the one thrown above, reaches the
                // caller as ProduktLoeschFehler with the original exception inside.
                throw new ProduktLoeschFehler(true, ex);
            }
            return ProduktLoeschErgebnis.Erledigt;
        }

        public async Task UpdateFuerWebsiteAsync(IReadOnlyCollection<int> produktIds, bool fuerWebsite)
        {
            if (produktIds == null || produktIds.Count == 0) return;
            // Each chunk of up to 200 ids is its own UPDATE. This one does not touch
            // Aenderungsdatum.
            foreach (var chunk in produktIds.Chunk(200))
                await AendereAsync($"{Spalte(nameof(Produkt.FuerWebsite))} = @wert",
                    NachIds(chunk, cmd => cmd.Parameters.AddWithValue("@wert", fuerWebsite)));
        }

        public async Task UpdateWebsiteStandAsync(IReadOnlyCollection<int> produktIds, bool? websiteAktiv, DateTime gemessenAmUtc)
        {
            if (produktIds == null || produktIds.Count == 0) return;
            foreach (var chunk in produktIds.Chunk(200))
                await AendereAsync($"{Spalte(nameof(Produkt.WebsiteAktiv))} = @aktiv, {Spalte(nameof(Produkt.WebsiteStandAm))} = @am",
                    NachIds(chunk, cmd =>
                    {
                        // A null websiteAktiv writes NULL. The timestamp is stored as passed.
                        cmd.Parameters.AddWithValue("@aktiv", (object?)websiteAktiv ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@am", gemessenAmUtc);
                    }));
        }

        public async Task<int> UpdateKategorieAsync(IReadOnlyCollection<int> produktIds, int? kategorieId)
        {
            if (produktIds == null || produktIds.Count == 0) return 0;
            int geaendert = 0;
            foreach (var chunk in produktIds.Chunk(200))
                geaendert += await AendereAsync($"{Spalte(nameof(Produkt.KategorieId))} = @kat, {Spalte(nameof(Produkt.Aenderungsdatum))} = @jetzt",
                    NachIds(chunk, cmd => cmd.Parameters.AddWithValue("@kat", (object?)kategorieId ?? DBNull.Value)));
            return geaendert;
        }

        public async Task<bool> UpdateVaterProduktAsync(int produktId, int? vaterProduktId)
        {
            // Ids of 0 or less return false without a query. A null parent writes NULL and so
            // detaches the product.
            if (produktId <= 0) return false;
            return await AendereAsync($"{Spalte(nameof(Produkt.VaterProduktId))} = @vater, {Spalte(nameof(Produkt.Aenderungsdatum))} = @jetzt",
                NachId(produktId, cmd => cmd.Parameters.AddWithValue("@vater", (object?)vaterProduktId ?? DBNull.Value))) > 0;
        }

        /// <summary>Schreibt nur die Felder, die nicht null sind, wie ProdukteRepository.</summary>
        public async Task<bool> UpdateEbayStammdatenAsync(int produktId, ProduktEbayStammdaten werte)
        {
            if (produktId <= 0 || werte == null) return false;
            // Pairs each property with its new value. Only null values are dropped, so an empty
            // string is written and clears the column.
            var felder = new (string Eigenschaft, string? Wert)[]
            {
                (nameof(Produkt.CustomLabel), werte.CustomLabel), (nameof(Produkt.Hersteller), werte.Hersteller),
                (nameof(Produkt.HerstellerNummer), werte.HerstellerNummer), (nameof(Produkt.EAN), werte.Ean),
                (nameof(Produkt.Zustand), werte.Zustand), (nameof(Produkt.Postalcode), werte.Postalcode),
                (nameof(Produkt.Location), werte.Location), (nameof(Produkt.Country), werte.Country),
                (nameof(Produkt.ViewItemUrl), werte.ViewItemUrl), (nameof(Produkt.EbayProductid), werte.EbayProductid)
            }.Where(f => f.Wert != null).ToList();
            // When every value is null, nothing is written and the result is false.
            if (felder.Count == 0) return false;

            // Example: only Hersteller and Ean set gives "<Hersteller column> = @f0, <EAN column>
            // = @f1, <Aenderungsdatum column> = @jetzt". The indexes follow the filtered list.
            var set = string.Join(", ", felder.Select((f, i) => $"{Spalte(f.Eigenschaft)} = @f{i}"))
                + $", {Spalte(nameof(Produkt.Aenderungsdatum))} = @jetzt";
            return await AendereAsync(set, NachId(produktId, cmd =>
            {
                // Uses the same filtered list as the SET text, so each @fN gets the value of its
                // column.
                for (int i = 0; i < felder.Count; i++) cmd.Parameters.AddWithValue("@f" + i, felder[i].Wert);
            })) > 0;
        }

        public async Task<bool> UpdateEbayVorlageVorhandenAsync(int produktId, bool vorhanden)
        {
            if (produktId <= 0) return false;
            return await AendereAsync($"{Spalte(nameof(Produkt.EbayVorlageExists))} = @wert, {Spalte(nameof(Produkt.Aenderungsdatum))} = @jetzt",
                NachId(produktId, cmd => cmd.Parameters.AddWithValue("@wert", vorhanden))) > 0;
        }

        /// <summary>
        /// Without a search term every product of the firm is counted.
        /// </summary>
        public Task<int> GetProdukteCountAsync() => GetProdukteCountAsync(null);

        public async Task<int> GetProdukteCountAsync(string? search)
        {
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            // Suchbedingung adds @s to the command, so it runs before the text is assembled.
            var suche = Suchbedingung(cmd, search);
            cmd.CommandText = $"SELECT COUNT(*) FROM dbo.[{Tabelle}] WHERE {Spalte(nameof(Produkt.FirmaID))} = @firma_id{suche};";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        public async Task<List<Produkt>> GetPagedProdukteAsync(int page, int pageSize, string? search = null)
        {
            // Bad input is corrected instead of rejected. Example: page 3 with size 50 gives
            // offset 100. Page 0 becomes page 1, and a size of 0 becomes 50.
            if (page < 1) page = 1;
            if (pageSize <= 0) pageSize = 50;
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            var suche = Suchbedingung(cmd, search);
            cmd.CommandText = $@"
SELECT * FROM dbo.[{Tabelle}]
WHERE {Spalte(nameof(Produkt.FirmaID))} = @firma_id{suche}
ORDER BY {Spalte(nameof(Produkt.Erstelldatum))}, {Spalte(nameof(Produkt.ProduktID))}
OFFSET @offset ROWS FETCH NEXT @anzahl ROWS ONLY;";
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@offset", (page - 1) * pageSize);
            cmd.Parameters.AddWithValue("@anzahl", pageSize);
            return await LeseAsync<Produkt>(cmd);
        }

        public async Task<IEnumerable<Produkt>> GetProduktIDandAnderungsdatumAsync()
            => await LeseProdukteAsync($"{Spalte(nameof(Produkt.ProduktID))}, {Spalte(nameof(Produkt.Aenderungsdatum))}", "", "");

        public async Task InsertOrUpdateAsync(Produkt produkt)
        {
            // A missing or non-positive id inserts, anything else updates. The update's result is
            // not passed on.
            if (produkt.ProduktID == null || produkt.ProduktID <= 0)
                await AddProduktAsync(produkt);
            else
                await UpdateProduktAsync(produkt);
        }

        public async Task DeleteAsync(int produktId)
        {
            if (produktId <= 0) return;
            // Wraps the id in a new Produkt so DeleteProduktAsync's firm-scoped delete can be
            // reused.
            await DeleteProduktAsync(new Produkt { ProduktID = produktId });
        }

        public async Task<Produkt?> GetByArtikelNrAsync(string artikelNr)
        {
            // The number is not trimmed here and must match exactly under the column's collation.
            // TOP 1 has no ORDER BY, so among duplicates any one row can come back.
            if (string.IsNullOrWhiteSpace(artikelNr)) return null;
            return (await LeseProdukteAsync("TOP 1 *", $" AND {Spalte(nameof(Produkt.ArtikelNr))} = @nr", "",
                cmd => cmd.Parameters.AddWithValue("@nr", artikelNr))).FirstOrDefault();
        }

        /// <summary>Sucht per getrimmter Artikelnummer in der Firma; vorhanden wird aktualisiert, sonst angelegt.</summary>
        public async Task<Produkt> AddOrUpdateAsync(Produkt produkt)
        {
            EnsureArtikelNr(produkt);
            // Searches with the number EnsureArtikelNr has just trimmed on the object.
            var vorhanden = await GetByArtikelNrAsync(produkt.ArtikelNr);
            if (vorhanden is null)
                return await AddProduktAsync(produkt);

            // Takes the stored id so the update hits the existing row instead of the caller's id.
            produkt.ProduktID = vorhanden.ProduktID;
            await UpdateProduktAsync(produkt);
            return produkt;
        }

        public async Task<Produkt?> GetLastEbayProduktByImportdatum()
            => (await LeseProdukteAsync("TOP 1 *", "", $" ORDER BY {Spalte(nameof(Produkt.ImportDate))} DESC")).FirstOrDefault();

        /// <summary>Schreibt nur Beschreibung und Aenderungsdatum.</summary>
        public async Task<Produkt> UpdateProduktBySpalteAsync(string newText, Produkt item)
        {
            // A null id becomes 0 and a null text writes NULL. The object is changed even if no
            // row was updated.
            await AendereAsync($"{Spalte(nameof(Produkt.Beschreibung))} = @text, {Spalte(nameof(Produkt.Aenderungsdatum))} = @jetzt",
                NachId(item.ProduktID ?? 0, cmd => cmd.Parameters.AddWithValue("@text", (object?)newText ?? DBNull.Value)));
            item.Beschreibung = newText;
            item.Aenderungsdatum = DateTime.Now;
            return item;
        }

        /// <summary>Wie ProdukteRepository: nur die erlaubten Spalten, ohne Leerwerte, eindeutig und sortiert.</summary>
        public async Task<ObservableCollection<string>> GetProdukteByColumnAsync(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName))
                return new ObservableCollection<string>();
            // Only these names, ignoring case, reach reflection. Anything else throws before the
            // database is read.
            var erlaubteSpalten = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Bezeichnung", "ArtikelNr", "Kategorie", "Unterkategorie", "Hersteller", "HerstellerNummer"
            };
            if (!erlaubteSpalten.Contains(columnName))
                throw new InvalidOperationException($"Spalte '{columnName}' ist nicht erlaubt.");

            var eigenschaft = typeof(Produkt).GetProperty(columnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            // Loads every product of the firm and reads the property in memory. Null and blank
            // values are dropped.
            var werte = (await LeseProdukteAsync("*", "", ""))
                .Select(p => eigenschaft?.GetValue(p)?.ToString() ?? "")
                .Where(s => !string.IsNullOrWhiteSpace(s));
            // The case-insensitive Distinct keeps the first spelling seen, and the result is
            // sorted with the default string comparer.
            return new ObservableCollection<string>(werte.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x));
        }

        public Task<Produkt?> GetProduktByArtikelNr(string artikelNr) => GetByArtikelNrAsync(artikelNr);

        /// <summary>Wie ProdukteRepository: liefert ein leeres Ergebnis.</summary>
        public Task<(int Quelltexte, int Gruppen, long Geloeschte, int Umgehaengt, int Behalten, int Unberuehrt, string Ende, string Protokoll)>
            RemoveDuplicateProdukteByArtikelNrAsync(int firmaId, CancellationToken ct = default)
            => Task.FromResult((0, 0, 0L, 0, 0, 0, string.Empty, string.Empty));

        public async Task<HashSet<int>> GetDienstleistungsIdsAsync()
            => (await LeseProdukteAsync("*", "", ""))
                .Where(p => p.ProduktID is > 0 && Produkt.IstDienstleistungsTyp(p.ArtikelTypString))
                .Select(p => p.ProduktID!.Value)
                .ToHashSet();

        // --- WEB: dieselbe Tabelle dbo.Produkte, ohne Firmenfilter, wie ProdukteRepository ---

        public async Task<ObservableCollection<ProduktWebsite>> GetProdukteWebAsync()
        {
            // Any failure, including the connection, is caught and returns an empty collection
            // instead of throwing.
            try
            {
                await using var con = await OeffneAsync();
                await using var cmd = con.CreateCommand();
                cmd.CommandText = $"SELECT * FROM dbo.[{Tabelle}];";
                return new ObservableCollection<ProduktWebsite>(await LeseAsync<ProduktWebsite>(cmd));
            }
            catch (Exception)
            {
                return new ObservableCollection<ProduktWebsite>();
            }
        }

        public async Task<int> GetProdukteCountTotalWebPageAsync()
        {
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM dbo.[{Tabelle}];";
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        public async Task<PagedResult<ProduktWebsite>> GetProdukteWebPageAsync(int page, int pageSize, string? search = null, bool hideSoldOut = false)
        {
            if (page < 1) page = 1;
            if (pageSize < 1) pageSize = 12;
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            // "1 = 1" lets each optional condition start with AND. hideSoldOut keeps only rows
            // with Anzahl above zero.
            var where = " WHERE 1 = 1" + (hideSoldOut ? " AND [Anzahl] > 0" : "");
            if (!string.IsNullOrWhiteSpace(search))
            {
                cmd.Parameters.AddWithValue("@s", "%" + search.Trim() + "%");
                where += " AND ([Bezeichnung] LIKE @s OR [ArtikelNr] LIKE @s)";
            }
            // One batch returns two result sets from the same conditions and parameters: the total
            // count, then the requested page, newest id first.
            cmd.CommandText = $@"
SELECT COUNT(*) FROM dbo.[{Tabelle}]{where};
SELECT * FROM dbo.[{Tabelle}]{where}
ORDER BY [id] DESC
OFFSET @offset ROWS FETCH NEXT @anzahl ROWS ONLY;";
            cmd.Parameters.AddWithValue("@offset", (page - 1) * pageSize);
            cmd.Parameters.AddWithValue("@anzahl", pageSize);

            await using var r = await cmd.ExecuteReaderAsync();
            // The first set holds a single count row. NextResultAsync then moves to the page rows.
            await r.ReadAsync();
            int total = r.GetInt32(0);
            var items = new List<ProduktWebsite>();
            await r.NextResultAsync();
            while (await r.ReadAsync())
                items.Add(SqlModelMapper.Map<ProduktWebsite>(r));
            return new PagedResult<ProduktWebsite> { TotalCount = total, Items = items };
        }

        /// <summary>Löscht alle Website-Zeilen mit der Artikelnummer, wie ProdukteRepository.</summary>
        public async Task<bool> DeleteProduktWebAsync(ProduktWebsite produkt)
            => await WebAendernAsync("DELETE FROM dbo.[" + Tabelle + "] WHERE [ArtikelNr] = @nr;", produkt.ArtikelNr) > 0;

        public async Task<ProduktWebsite> UpdateProduktWebAsync(ProduktWebsite produkt)
        {
            produkt.Aenderungsdatum = DateTime.Now;
            await using var con = await OeffneAsync();
            var plan = await _builder.BuildUpdateAsync<ProduktWebsite>(con, Tabelle);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // Without a user this update uses Guid.Empty instead of throwing, and it targets the
            // row by produkt.id.
            plan.FillParams(cmd, produkt, new SqlAutoCommandBuilder.SqlRepoContext(_firmaIdProvider(), _userIdProvider() ?? Guid.Empty), produkt.id);
            await cmd.ExecuteNonQueryAsync();
            return produkt;
        }

        public async Task<ProduktWebsite> AddProduktWebAsync(ProduktWebsite produkt)
        {
            produkt.Erstelldatum = DateTime.Now;
            produkt.Aenderungsdatum = DateTime.Now;
            await using var con = await OeffneAsync();
            var plan = await _builder.BuildInsertAsync<ProduktWebsite>(con, Tabelle);
            await using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // Unlike the web update above, an insert without a user throws through GetCtx.
            plan.FillParams(cmd, produkt, GetCtx());
            produkt.id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            return produkt;
        }

        public async Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerAsync(ProduktWebsite item)
        {
            // Every row with this article number, across all firms, gets the new value.
            await WebAendernAsync("UPDATE dbo.[" + Tabelle + "] SET [Hersteller] = @wert WHERE [ArtikelNr] = @nr;", item.ArtikelNr, item.Hersteller);
            return item;
        }

        public async Task<ProduktWebsite> UpdateProduktWebOnlyHerstellerNummerAsync(ProduktWebsite item)
        {
            await WebAendernAsync("UPDATE dbo.[" + Tabelle + "] SET [HerstellerNummer] = @wert WHERE [ArtikelNr] = @nr;", item.ArtikelNr, item.HerstellerNummer);
            return item;
        }

        public async Task<ProduktWebsite> UpdateProduktWebOnlyPreisMargeAsync(ProduktWebsite item)
        {
            await WebAendernAsync("UPDATE dbo.[" + Tabelle + "] SET [preis_mit_marge] = @wert WHERE [ArtikelNr] = @nr;", item.ArtikelNr, item.preis_mit_marge);
            return item;
        }

        private async Task<int> WebAendernAsync(string sql, string? artikelNr, object? wert = null)
        {
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@nr", (object?)artikelNr ?? DBNull.Value);
            // @wert is added only when the SQL mentions it, so the DELETE carries only @nr. A null
            // artikelNr or value is sent as DBNull.
            if (sql.Contains("@wert")) cmd.Parameters.AddWithValue("@wert", wert ?? DBNull.Value);
            return await cmd.ExecuteNonQueryAsync();
        }

        public async Task<ObservableCollection<WebEbayFeedbackEntry>> GetBewertungenWebAsync()
        {
            await using var con = await OeffneAsync();
            await using var cmd = con.CreateCommand();
            // Reads every stored review row without a firm filter.
            cmd.CommandText = $"SELECT * FROM dbo.[{TblWebBewertungen}];";
            return new ObservableCollection<WebEbayFeedbackEntry>(await LeseAsync<WebEbayFeedbackEntry>(cmd));
        }
    }
}
