/*
 * Stores and loads contracts and their receipt links in SQL Server, scoped to the company the
 * provider delegate returns on each call. Every public method opens its own connection and first
 * probes the schema through SchemaAsync. When the tables are missing, loading returns a not-set-up
 * result and the other methods throw. The probe also decides whether the optional kategorie and
 * automatisch_ab columns are used or replaced. Writes share FuelleFelder for parameter binding,
 * and reads map rows by position through LiesVertrag and LiesZuordnung. Updates use a version
 * column for optimistic concurrency and copy ids, versions and users back onto the passed objects
 * only after the database confirms the write.
 */
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using System.Data;
using System.Text;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// SQL-Server-Implementierung der Verträge und ihrer Beleg-Zuordnungen. Die
    /// Felder (Preisänderung, Laufzeit, Kündigungsfrist) liegen in eigenen Spalten.
    /// Kategorie und Automatik-Spalte sind <b>optional</b>: alle Befehle lesen ihre
    /// Spaltenformen einmal je Aufruf aus dem Schema, damit ein nachträglich eingerichtetes
    /// Upgrade-Skript ohne Neustart wirksam wird.
    /// </summary>
    public sealed class SqlVertraegeRepository : IVertraegeRepository
    {
        /// <summary>
        /// Interpolated into the SQL inside brackets with a dbo schema prefix; SchemaAsync checks
        /// the same name as "dbo." plus this value through OBJECT_ID.
        /// </summary>
        private const string TabelleVertraege = "eingangbuch_vertraege";

        private const string TabelleZuordnungen = "eingangbuch_vertrag_belege";

        /// <summary>
        /// The order of these names fixes the ordinals 0 to 33 that LiesVertrag reads, so a column
        /// added or moved here must be matched there. LadenAsync appends kategorie and
        /// automatisch_ab as ordinals 34 and 35.
        /// </summary>
        private const string SpaltenVertrag = @"
    id, firma_id, bezeichnung, art, lieferant, lieferant_ustid, lieferant_iban, vertragsnummer, kundennummer,
    betrag, betrag_variabel, steuersatz, preisaenderungen_json, intervall_monate, erste_faelligkeit, im_voraus, dauerrechnung,
    beginn, mindestlaufzeit_monate, verlaengerung_monate, kuendigungsfrist_wert, kuendigungsfrist_einheit,
    gekuendigt_am, gekuendigt_zum, datei_pfad, datei_name, notiz, erledigte_hinweise_json, archiviert, version,
    erstellt_am, erstellt_von, geaendert_am, geaendert_von";

        /// <summary>
        /// Column order fixes the ordinals 0 to 7 used by LiesZuordnung.
        /// </summary>
        private const string SpaltenZuordnung = "id, firma_id, vertrag_id, beleg_id, periode_von, periode_bis, erstellt_am, erstellt_von";

        /// <summary>
        /// Called once per operation, so each call gets a fresh connection that the method disposes
        /// at its end.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Read on every call rather than cached, so each operation uses whichever company is
        /// active at that moment.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// A Guid.Empty result is stored as NULL in the erstellt_von and geaendert_von columns and
        /// mirrored as null on the model.
        /// </summary>
        private readonly Func<Guid> _userIdProvider;

        public SqlVertraegeRepository(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider, Func<Guid> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        public async Task<VertraegeStand> LadenAsync(CancellationToken ct = default)
        {
            int firma = _firmaIdProvider();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            Schema schema = await SchemaAsync(con, ct);
            // A missing table is a normal state here and is reported through NichtEingerichtet
            // instead of an exception.
            if (!schema.Vorhanden)
                return VertraegeStand.NichtEingerichtet;

            var vertraege = new List<Vertrag>();
            await using (SqlCommand cmd = con.CreateCommand())
            {
                // When the column is absent, a typed NULL with the same alias keeps the result
                // shape fixed, so LiesVertrag can always read ordinals 34 and 35.
                string kategorie = schema.MitKategorie ? "kategorie" : "CAST(NULL AS NVARCHAR(300)) AS kategorie";
                string automatik = schema.MitAutomatik ? "automatisch_ab" : "CAST(NULL AS DATE) AS automatisch_ab";
                cmd.CommandText = $"SELECT {SpaltenVertrag}, {kategorie}, {automatik} FROM dbo.[{TabelleVertraege}] WHERE firma_id = @firma ORDER BY id;";
                cmd.Parameters.AddWithValue("@firma", firma);
                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    vertraege.Add(LiesVertrag(r));
            }

            var zuordnungen = new List<VertragBelegZuordnung>();
            await using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = $"SELECT {SpaltenZuordnung} FROM dbo.[{TabelleZuordnungen}] WHERE firma_id = @firma ORDER BY id;";
                cmd.Parameters.AddWithValue("@firma", firma);
                await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct))
                    zuordnungen.Add(LiesZuordnung(r));
            }

            // If the provider returns a different company after both reads, the lists belong to
            // the old company, so the call throws instead of returning them.
            if (firma != _firmaIdProvider())
                throw new InvalidOperationException("Die aktive Firma wurde während des Abrufs gewechselt.");

            return new VertraegeStand { Eingerichtet = true, Vertraege = vertraege, Zuordnungen = zuordnungen };
        }

        public async Task<int> AnlegenAsync(Vertrag vertrag, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(vertrag);
            // The company is read once and used both for the INSERT and for the FirmaId copied
            // onto the model, so both match even if the provider changes later.
            int firma = _firmaIdProvider();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            Schema schema = await SchemaAsync(con, ct);
            if (!schema.Vorhanden)
                throw new VertraegeNichtEingerichtetException();

            await using SqlCommand cmd = con.CreateCommand();
            // kategorie is added to the column and value lists only when the schema has it, and
            // the version starts at the literal 1. automatisch_ab is never written here; only
            // AutomatikSetzenAsync sets it.
            cmd.CommandText = $@"
INSERT INTO dbo.[{TabelleVertraege}]
    (firma_id, bezeichnung, art, lieferant, lieferant_ustid, lieferant_iban, vertragsnummer, kundennummer,
     betrag, betrag_variabel, steuersatz, preisaenderungen_json, intervall_monate, erste_faelligkeit, im_voraus, dauerrechnung,
     beginn, mindestlaufzeit_monate, verlaengerung_monate, kuendigungsfrist_wert, kuendigungsfrist_einheit,
     gekuendigt_am, gekuendigt_zum, datei_pfad, datei_name, notiz, erledigte_hinweise_json, archiviert, version, erstellt_von{(schema.MitKategorie ? ", kategorie" : "")})
OUTPUT INSERTED.id
VALUES
    (@firma, @bezeichnung, @art, @lieferant, @ustid, @iban, @vertragsnummer, @kundennummer,
     @betrag, @variabel, @steuersatz, @preise, @intervall, @erste, @voraus, @dauer,
     @beginn, @mindest, @verlaengerung, @fristwert, @fristeinheit,
     @gekuendigt_am, @gekuendigt_zum, @datei_pfad, @datei_name, @notiz, @erledigt, @archiviert, 1, @benutzer{(schema.MitKategorie ? ", @kategorie" : "")});";
            cmd.Parameters.AddWithValue("@firma", firma);
            FuelleFelder(cmd, vertrag, schema);
            Guid benutzer = _userIdProvider();
            cmd.Parameters.AddWithValue("@benutzer", benutzer == Guid.Empty ? (object)DBNull.Value : benutzer);
            // OUTPUT INSERTED.id returns the identity as a single scalar, which becomes the
            // model's Id.
            int id = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            vertrag.Id = id;
            vertrag.FirmaId = firma;
            vertrag.Version = 1;
            vertrag.ErstelltVon = benutzer == Guid.Empty ? null : benutzer;
            return id;
        }

        public async Task<VertragAenderung> AendernAsync(Vertrag vertrag, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(vertrag);
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            Schema schema = await SchemaAsync(con, ct);
            if (!schema.Vorhanden)
                throw new VertraegeNichtEingerichtetException();

            await using SqlCommand cmd = con.CreateCommand();
            // The WHERE clause does the concurrency check: the row is updated only if its version
            // still equals the one the caller loaded. The same statement raises the version by one
            // and stamps the change time and user.
            cmd.CommandText = $@"
UPDATE dbo.[{TabelleVertraege}] SET
    bezeichnung = @bezeichnung, art = @art, lieferant = @lieferant, lieferant_ustid = @ustid, lieferant_iban = @iban,
    vertragsnummer = @vertragsnummer, kundennummer = @kundennummer, betrag = @betrag, betrag_variabel = @variabel,
    steuersatz = @steuersatz, preisaenderungen_json = @preise, intervall_monate = @intervall, erste_faelligkeit = @erste,
    im_voraus = @voraus, dauerrechnung = @dauer, beginn = @beginn, mindestlaufzeit_monate = @mindest,
    verlaengerung_monate = @verlaengerung, kuendigungsfrist_wert = @fristwert, kuendigungsfrist_einheit = @fristeinheit,
    gekuendigt_am = @gekuendigt_am, gekuendigt_zum = @gekuendigt_zum, datei_pfad = @datei_pfad, datei_name = @datei_name,
    notiz = @notiz, erledigte_hinweise_json = @erledigt, archiviert = @archiviert,{(schema.MitKategorie ? " kategorie = @kategorie," : "")}
    version = version + 1, geaendert_am = SYSUTCDATETIME(), geaendert_von = @benutzer
WHERE id = @id AND firma_id = @firma AND version = @version;";
            cmd.Parameters.AddWithValue("@id", vertrag.Id);
            // The company filter also applies to the version check, so an id from another company,
            // a deleted row or a stale version all affect zero rows.
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@version", vertrag.Version);
            FuelleFelder(cmd, vertrag, schema);
            Guid benutzer = _userIdProvider();
            cmd.Parameters.AddWithValue("@benutzer", benutzer == Guid.Empty ? (object)DBNull.Value : benutzer);
            // Zero affected rows means the row has changed, vanished or belongs to another
            // company, and all of these are reported as Veraltet. In that case the model is left
            // untouched.
            if (await cmd.ExecuteNonQueryAsync(ct) != 1)
                return VertragAenderung.Veraltet;

            // Matches version + 1 in the SQL. With a loaded version of 3, the row and the model
            // both end at 4, so the next update from this object passes the check.
            vertrag.Version += 1;
            vertrag.GeaendertVon = benutzer == Guid.Empty ? null : benutzer;
            return VertragAenderung.Gespeichert;
        }

        public async Task<VertragAenderung> AutomatikSetzenAsync(Vertrag vertrag, DateTime? ab, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(vertrag);
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            Schema schema = await SchemaAsync(con, ct);
            if (!schema.Vorhanden)
                throw new VertraegeNichtEingerichtetException();
            // Checked separately from Vorhanden because the tables can exist without the
            // automatisch_ab column.
            if (!schema.MitAutomatik)
                throw new VertragsAutomatikNichtEingerichtetException();

            await using SqlCommand cmd = con.CreateCommand();
            // Only automatisch_ab is written, but the version is still raised, so any other copy
            // of the same contract becomes stale for AendernAsync.
            cmd.CommandText = @"
UPDATE dbo.[eingangbuch_vertraege] SET
    automatisch_ab = @ab, version = version + 1, geaendert_am = SYSUTCDATETIME(), geaendert_von = @benutzer
WHERE id = @id AND firma_id = @firma AND version = @version;";
            cmd.Parameters.AddWithValue("@id", vertrag.Id);
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@version", vertrag.Version);
            // Typed as Date, so the time of day is dropped; null clears the automation.
            cmd.Parameters.Add("@ab", SqlDbType.Date).Value = ab.HasValue ? ab.Value.Date : DBNull.Value;
            Guid benutzer = _userIdProvider();
            cmd.Parameters.AddWithValue("@benutzer", benutzer == Guid.Empty ? DBNull.Value : benutzer);
            if (await cmd.ExecuteNonQueryAsync(ct) != 1)
                return VertragAenderung.Veraltet;

            vertrag.Version += 1;
            // Stores the same date-only value that was written, keeping the model equal to the
            // row.
            vertrag.AutomatischAb = ab?.Date;
            vertrag.GeaendertVon = benutzer == Guid.Empty ? null : benutzer;
            return VertragAenderung.Gespeichert;
        }

        public async Task<bool> LoeschenAsync(int vertragId, CancellationToken ct = default)
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            Schema schema = await SchemaAsync(con, ct);
            if (!schema.Vorhanden)
                throw new VertraegeNichtEingerichtetException();

            await using SqlCommand cmd = con.CreateCommand();
            // Links are deleted before the contract in the same batch. @@ROWCOUNT is read right
            // after the second DELETE, so the count covers only the contract row, not the removed
            // links.
            cmd.CommandText = $@"
DELETE FROM dbo.[{TabelleZuordnungen}] WHERE firma_id = @firma AND vertrag_id = @id;
DELETE FROM dbo.[{TabelleVertraege}] WHERE firma_id = @firma AND id = @id;
SELECT @@ROWCOUNT;";
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@id", vertragId);
            object gesamt = await cmd.ExecuteScalarAsync(ct);
            // True only when a contract of the active company was removed. A missing id yields
            // false even if links were deleted.
            return Convert.ToInt32(gesamt) > 0;
        }

        public async Task<ZuordnungAnlage> ZuordnenAsync(VertragBelegZuordnung zuordnung, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(zuordnung);
            // Captured once so the inserted row and the FirmaId set on the model agree.
            int firma = _firmaIdProvider();
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            if (!(await SchemaAsync(con, ct)).Vorhanden)
                throw new VertraegeNichtEingerichtetException();

            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $@"
INSERT INTO dbo.[{TabelleZuordnungen}] (firma_id, vertrag_id, beleg_id, periode_von, periode_bis, erstellt_von)
OUTPUT INSERTED.id
VALUES (@firma, @vertrag, @beleg, @von, @bis, @benutzer);";
            cmd.Parameters.AddWithValue("@firma", firma);
            cmd.Parameters.AddWithValue("@vertrag", zuordnung.VertragId);
            cmd.Parameters.AddWithValue("@beleg", zuordnung.BelegId);
            // Both period bounds are sent as dates without time, so two links that differ only in
            // time of day send the same values.
            cmd.Parameters.Add("@von", SqlDbType.Date).Value = zuordnung.PeriodeVon.Date;
            cmd.Parameters.Add("@bis", SqlDbType.Date).Value = zuordnung.PeriodeBis.Date;
            Guid benutzer = _userIdProvider();
            cmd.Parameters.AddWithValue("@benutzer", benutzer == Guid.Empty ? (object)DBNull.Value : benutzer);
            try
            {
                // Id and FirmaId are set only on success; on a duplicate the object keeps its
                // previous values.
                zuordnung.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
                zuordnung.FirmaId = firma;
                return ZuordnungAnlage.Zugeordnet;
            }
            catch (SqlException ex) when (DbUniqueViolation.IstSqlNummer(ex.Number))
            {
                return ZuordnungAnlage.SchonZugeordnet;
            }
        }

        public async Task<bool> ZuordnungAufhebenAsync(int zuordnungId, CancellationToken ct = default)
        {
            await using SqlConnection con = _connectionFactory();
            await con.OpenAsync(ct);
            if (!(await SchemaAsync(con, ct)).Vorhanden)
                throw new VertraegeNichtEingerichtetException();

            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $"DELETE FROM dbo.[{TabelleZuordnungen}] WHERE id = @id AND firma_id = @firma;";
            cmd.Parameters.AddWithValue("@id", zuordnungId);
            cmd.Parameters.AddWithValue("@firma", _firmaIdProvider());
            int betroffen = await cmd.ExecuteNonQueryAsync(ct);
            // False when no link with this id exists for the active company.
            return betroffen > 0;
        }

        private static void FuelleFelder(SqlCommand cmd, Vertrag v, Schema schema)
        {
            if (schema.MitKategorie)
                cmd.Parameters.AddWithValue("@kategorie", Kurz(v.Kategorie, 300) ?? (object)DBNull.Value);
            // Required text is sent as an empty string rather than NULL when blank. Optional text
            // further down goes to NULL instead.
            cmd.Parameters.AddWithValue("@bezeichnung", Kurz(v.Bezeichnung, 200) ?? string.Empty);
            cmd.Parameters.AddWithValue("@art", (int)v.Art);
            cmd.Parameters.AddWithValue("@lieferant", Kurz(v.Lieferant, 200) ?? string.Empty);
            cmd.Parameters.AddWithValue("@ustid", Kurz(v.LieferantUstId, 30) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@iban", Kurz(v.LieferantIban, 40) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@vertragsnummer", Kurz(v.Vertragsnummer, 100) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@kundennummer", Kurz(v.Kundennummer, 100) ?? (object)DBNull.Value);
            // Rounded before binding to match scale 2; Math.Round defaults to rounding half to
            // even, so 12.345 becomes 12.34 and 12.355 becomes 12.36.
            cmd.Parameters.Add("@betrag", SqlDbType.Decimal).Value = Math.Round(v.Betrag, 2);
            cmd.Parameters["@betrag"].Precision = 18;
            cmd.Parameters["@betrag"].Scale = 2;
            cmd.Parameters.AddWithValue("@variabel", v.BetragVariabel);
            // Precision 5 with scale 2 allows values up to 999.99, and the value is sent without
            // rounding.
            cmd.Parameters.Add("@steuersatz", SqlDbType.Decimal).Value = v.Steuersatz;
            cmd.Parameters["@steuersatz"].Precision = 5;
            cmd.Parameters["@steuersatz"].Scale = 2;
            // A size of -1 binds the JSON as nvarchar(max), so long text is not cut by a fixed
            // parameter size.
            cmd.Parameters.Add("@preise", SqlDbType.NVarChar, -1).Value = (object?)v.PreisaenderungenJson ?? DBNull.Value;
            // Keeps the interval within 1 to 120 months: 0 is stored as 1 and 200 as 120.
            cmd.Parameters.AddWithValue("@intervall", Math.Clamp(v.IntervallMonate, 1, 120));
            cmd.Parameters.Add("@erste", SqlDbType.Date).Value = v.ErsteFaelligkeit.Date;
            cmd.Parameters.AddWithValue("@voraus", v.ImVoraus);
            cmd.Parameters.AddWithValue("@dauer", v.Dauerrechnung);
            cmd.Parameters.Add("@beginn", SqlDbType.Date).Value = v.Beginn.Date;
            // Negative durations and notice periods are stored as 0.
            cmd.Parameters.AddWithValue("@mindest", Math.Max(0, v.MindestlaufzeitMonate));
            cmd.Parameters.AddWithValue("@verlaengerung", Math.Max(0, v.VerlaengerungMonate));
            cmd.Parameters.AddWithValue("@fristwert", Math.Max(0, v.KuendigungsfristWert));
            cmd.Parameters.AddWithValue("@fristeinheit", (int)v.KuendigungsfristEinheit);
            cmd.Parameters.Add("@gekuendigt_am", SqlDbType.Date).Value = v.GekuendigtAm.HasValue ? v.GekuendigtAm.Value.Date : DBNull.Value;
            cmd.Parameters.Add("@gekuendigt_zum", SqlDbType.Date).Value = v.GekuendigtZum.HasValue ? v.GekuendigtZum.Value.Date : DBNull.Value;
            cmd.Parameters.AddWithValue("@datei_pfad", Kurz(v.DateiPfad, 1000) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@datei_name", Kurz(v.DateiName, 260) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@notiz", Kurz(v.Notiz, 2000) ?? (object)DBNull.Value);
            cmd.Parameters.Add("@erledigt", SqlDbType.NVarChar, -1).Value = (object?)v.ErledigteHinweiseJson ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@archiviert", v.Archiviert);
        }

        private static Vertrag LiesVertrag(IDataRecord r)
        {
            // Reads by ordinal in the order of SpaltenVertrag plus the two optional columns. For
            // NULL columns, defaults are filled in: tax rate 19, interval 1, version 1, ImVoraus
            // true and other flags false. The two due-date columns at ordinals 14 and 17 are
            // converted without a NULL check.
            return new Vertrag
            {
                Id = Convert.ToInt32(r.GetValue(0)),
                FirmaId = Convert.ToInt32(r.GetValue(1)),
                Bezeichnung = r.IsDBNull(2) ? string.Empty : r.GetString(2),
                Art = r.IsDBNull(3) ? VertragsArt.Unbekannt : (VertragsArt)Convert.ToInt32(r.GetValue(3)),
                Lieferant = r.IsDBNull(4) ? string.Empty : r.GetString(4),
                LieferantUstId = r.IsDBNull(5) ? null : r.GetString(5),
                LieferantIban = r.IsDBNull(6) ? null : r.GetString(6),
                Vertragsnummer = r.IsDBNull(7) ? null : r.GetString(7),
                Kundennummer = r.IsDBNull(8) ? null : r.GetString(8),
                Betrag = r.IsDBNull(9) ? 0m : Convert.ToDecimal(r.GetValue(9)),
                BetragVariabel = !r.IsDBNull(10) && Convert.ToBoolean(r.GetValue(10)),
                Steuersatz = r.IsDBNull(11) ? 19m : Convert.ToDecimal(r.GetValue(11)),
                PreisaenderungenJson = r.IsDBNull(12) ? null : r.GetString(12),
                IntervallMonate = r.IsDBNull(13) ? 1 : Convert.ToInt32(r.GetValue(13)),
                ErsteFaelligkeit = Convert.ToDateTime(r.GetValue(14)),
                ImVoraus = r.IsDBNull(15) || Convert.ToBoolean(r.GetValue(15)),
                Dauerrechnung = !r.IsDBNull(16) && Convert.ToBoolean(r.GetValue(16)),
                Beginn = Convert.ToDateTime(r.GetValue(17)),
                MindestlaufzeitMonate = r.IsDBNull(18) ? 0 : Convert.ToInt32(r.GetValue(18)),
                VerlaengerungMonate = r.IsDBNull(19) ? 0 : Convert.ToInt32(r.GetValue(19)),
                KuendigungsfristWert = r.IsDBNull(20) ? 0 : Convert.ToInt32(r.GetValue(20)),
                KuendigungsfristEinheit = r.IsDBNull(21) ? FristEinheit.Monate : (FristEinheit)Convert.ToInt32(r.GetValue(21)),
                GekuendigtAm = r.IsDBNull(22) ? null : Convert.ToDateTime(r.GetValue(22)),
                GekuendigtZum = r.IsDBNull(23) ? null : Convert.ToDateTime(r.GetValue(23)),
                DateiPfad = r.IsDBNull(24) ? null : r.GetString(24),
                DateiName = r.IsDBNull(25) ? null : r.GetString(25),
                Notiz = r.IsDBNull(26) ? null : r.GetString(26),
                ErledigteHinweiseJson = r.IsDBNull(27) ? null : r.GetString(27),
                Archiviert = !r.IsDBNull(28) && Convert.ToBoolean(r.GetValue(28)),
                Version = r.IsDBNull(29) ? 1 : Convert.ToInt32(r.GetValue(29)),
                ErstelltAm = r.IsDBNull(30) ? default : Convert.ToDateTime(r.GetValue(30)),
                ErstelltVon = r.IsDBNull(31) ? null : r.GetGuid(31),
                GeaendertAm = r.IsDBNull(32) ? null : Convert.ToDateTime(r.GetValue(32)),
                GeaendertVon = r.IsDBNull(33) ? null : r.GetGuid(33),
                Kategorie = r.IsDBNull(34) ? null : r.GetString(34),
                AutomatischAb = r.IsDBNull(35) ? null : Convert.ToDateTime(r.GetValue(35)),
            };
        }

        private static VertragBelegZuordnung LiesZuordnung(IDataRecord r)
        {
            // Ordinals follow SpaltenZuordnung; only erstellt_am and erstellt_von are treated as
            // nullable.
            return new VertragBelegZuordnung
            {
                Id = Convert.ToInt32(r.GetValue(0)),
                FirmaId = Convert.ToInt32(r.GetValue(1)),
                VertragId = Convert.ToInt32(r.GetValue(2)),
                BelegId = Convert.ToInt32(r.GetValue(3)),
                PeriodeVon = Convert.ToDateTime(r.GetValue(4)),
                PeriodeBis = Convert.ToDateTime(r.GetValue(5)),
                ErstelltAm = r.IsDBNull(6) ? default : Convert.ToDateTime(r.GetValue(6)),
                ErstelltVon = r.IsDBNull(7) ? null : r.GetGuid(7),
            };
        }

        /// <summary>Vorhandensein der Tabellen und Form der optionalen Vertragsspalten, je Aufruf geprüft.</summary>
        private readonly record struct Schema(bool Vorhanden, bool MitKategorie, bool MitAutomatik = false);

        /// <summary>
        /// Reads all three facts in one round trip. COL_LENGTH returns NULL for a missing column,
        /// and OBJECT_ID returns NULL for a missing table. Running on every call lets an upgrade
        /// script take effect without a restart.
        /// </summary>
        private static async Task<Schema> SchemaAsync(SqlConnection con, CancellationToken ct)
        {
            await using SqlCommand cmd = con.CreateCommand();
            cmd.CommandText = $@"
SELECT CASE WHEN OBJECT_ID(@v) IS NULL OR OBJECT_ID(@z) IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH(@v, 'kategorie') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH(@v, 'automatisch_ab') IS NULL THEN 0 ELSE 1 END;";
            cmd.Parameters.AddWithValue("@v", "dbo." + TabelleVertraege);
            cmd.Parameters.AddWithValue("@z", "dbo." + TabelleZuordnungen);
            await using SqlDataReader r = await cmd.ExecuteReaderAsync(ct);
            // With no row, default(Schema) has every flag false, which the callers treat as not
            // set up.
            if (!await r.ReadAsync(ct))
                return default;
            bool vorhanden = Convert.ToInt32(r.GetValue(0)) == 1;
            // Both column flags depend on vorhanden, so a missing link table also hides existing
            // optional columns.
            bool mitKategorie = vorhanden && Convert.ToInt32(r.GetValue(1)) == 1;
            bool mitAutomatik = vorhanden && Convert.ToInt32(r.GetValue(2)) == 1;
            return new Schema(vorhanden, mitKategorie, mitAutomatik);
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null, and other text is trimmed and then cut to
        /// the maximum length. For example, "  Strom  " with a length of 3 becomes "Str".
        /// </summary>
        private static string? Kurz(string? text, int laenge)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            string t = text.Trim();
            return t.Length > laenge ? t[..laenge] : t;
        }
    }
}
