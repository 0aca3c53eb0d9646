/*
 * Reads, inserts and updates fixed-asset rows in the dbo.anlagegueter table, scoped to the company
 * id that the injected provider returns during each call. Each read or write first asks
 * TabellenStandAsync whether the table and the Migration 350 columns exist. That answer decides
 * whether the 350 columns are selected, inserted or set, or whether the call ends with an empty
 * list, zero or a status value. Reads go through LeseAsync, Lies and LiesBestand. Writes fill
 * parameters through FuelleFelder, whose names come from Parameter, so they match the SQL text
 * built by EinfuegeBefehl, SetTeil and AenderungsBefehl. Updates are optimistic: the WHERE clause
 * compares every column with the values read earlier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Aenderungen;

namespace BribeRio.Database.SqlRepository
{
    /// <summary>
    /// Anlagenregister einer Firma. Eine Zeile = ein abzuschreibendes Wirtschaftsgut. Jede Abfrage
    /// wird hart auf die AKTIVE Firma (aus dem Firmen-Provider) verengt.
    /// </summary>
    public sealed class SqlAnlagenRepository : IAnlagenRepository
    {
        private const string Tbl = "anlagegueter";

        /// <summary>
        /// These 21 base columns are in the order Lies and LiesBestand read them by position, from
        /// id at index 0 to anlage_steuerdaten_json at index 20. Reordering or inserting a column
        /// here shifts every ordinal read.
        /// </summary>
        private const string Spalten =
            @"
    id, firma_id, bezeichnung, beschreibung,
    anschaffungsdatum, inbetriebnahme_datum,
    anschaffungskosten_netto, nicht_abziehbare_ust, bemessungsgrundlage,
    kategorie, nutzungsdauer_monate, methode, afa_beginn,
    betrieblicher_anteil, abgang_datum, abgang_erloes,
    quell_beleg_id, regel_version, erstellt_am, erstellt_von, anlage_steuerdaten_json";

        /// <summary>Die nachgerüsteten Spalten (Migration 350), in fester Reihenfolge.</summary>
        private static readonly string Spalten350 = ", " + string.Join(", ", AnlagegutAenderung.SpaltenMigration350);

        /// <summary>
        /// Each method calls the factory itself and disposes the connection with using, so no
        /// connection is shared between calls.
        /// </summary>
        private readonly Func<SqlConnection> _connectionFactory;
        /// <summary>
        /// Asked on every call rather than stored, so the active company can differ between calls.
        /// A value of zero or below is rejected only by the strict read; other paths query or write
        /// with it as given.
        /// </summary>
        private readonly Func<int> _firmaIdProvider;
        /// <summary>
        /// Guid.Empty from this provider is written as NULL into erstellt_von on insert.
        /// </summary>
        private readonly Func<Guid> _userIdProvider;

        public SqlAnlagenRepository(
            Func<SqlConnection> connectionFactory,
            Func<int> firmaIdProvider,
            Func<Guid> userIdProvider)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
            _userIdProvider = userIdProvider ?? throw new ArgumentNullException(nameof(userIdProvider));
        }

        /// <summary>
        /// Returns all rows of the active company. A missing table gives an empty list instead of
        /// an error.
        /// </summary>
        public async Task<List<Anlagegut>> GetAlleAsync()
        {
            return await LeseAsync(null, null);
        }

        /// <summary>
        /// Same rows as GetAlleAsync, but throws instead of returning quietly when no company is
        /// chosen, the table is missing, or the active company changes during the read.
        /// </summary>
        public async Task<List<Anlagegut>> GetAlleFuerFormularAsync()
        {
            return await LeseAsync(null, null, streng: true);
        }

        public async Task<List<Anlagegut>> GetZuBelegAsync(int quellBelegId)
        {
            return await LeseAsync(" AND quell_beleg_id = @beleg", quellBelegId);
        }

        private async Task<List<Anlagegut>> LeseAsync(string? zusatz, int? quellBelegId, bool streng = false)
        {
            var ergebnis = new List<Anlagegut>();
            // Read once, so the query and the later switch check compare against the same company
            // id.
            var firmaId = _firmaIdProvider();

            // Im strengen Modus gehört das Register zwingend einer gewählten Firma.
            if (streng && firmaId <= 0)
            {
                throw new InvalidOperationException("Bitte zuerst eine Firma auswählen.");
            }

            using var con = _connectionFactory();
            await con.OpenAsync();

            // Fehlt die Tabelle, ist das Ergebnis leer, kein Fehler. Nur der strenge Pfad meldet es.
            var stand = await TabellenStandAsync(con);
            if (stand == TabellenStand.Fehlt)
            {
                if (streng)
                {
                    throw new InvalidOperationException(
                        "Das Anlagenregister ist nicht vorhanden (Migration 217 fehlt).");
                }
                return ergebnis;
            }

            // With state Voll the reader returns the 21 base columns plus the 350 columns. With
            // Ohne350 it returns exactly 21, which Lies detects through FieldCount.
            using var cmd = con.CreateCommand();
            // Die nachgerüsteten Spalten werden nur gewählt, wenn sie alle vorhanden sind.
            cmd.CommandText = $@"
SELECT {Spalten}{(stand == TabellenStand.Voll ? Spalten350 : string.Empty)}
FROM dbo.[{Tbl}]
WHERE firma_id = @firma_id{zusatz}
ORDER BY afa_beginn, id;";
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            if (quellBelegId.HasValue)
            {
                cmd.Parameters.AddWithValue("@beleg", quellBelegId.Value);
            }

            // Rows arrive sorted by afa_beginn and then id, so assets with the same start date
            // keep a stable order.
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                ergebnis.Add(Lies(r));
            }
            // Wechselt die aktive Firma während des Lesens, gehört das Ergebnis einer anderen Firma.
            if (streng && firmaId != _firmaIdProvider())
            {
                throw new InvalidOperationException(
                    "Die aktive Firma wurde während des Anlagenabrufs gewechselt.");
            }
            return ergebnis;
        }

        /// <summary>
        /// Returns the new id from OUTPUT INSERTED.id, or 0 in three cases: gut is null, the table
        /// is missing, or set Migration 350 fields cannot be stored. Callers must treat 0 as not
        /// saved.
        /// </summary>
        public async Task<int> AnlegenAsync(Anlagegut gut)
        {
            if (gut == null)
                return 0;

            using var con = _connectionFactory();
            await con.OpenAsync();

            var stand = await TabellenStandAsync(con);
            if (stand == TabellenStand.Fehlt)
            {
                return 0;
            }

            // Gesetzte nachgerüstete Felder lassen sich ohne die Migration 350 nicht speichern.
            var gesetzt = GesetzteSpalten350(gut);
            // Example: an asset with only Standort set yields the list standort, so against a
            // table in state Ohne350 nothing is inserted and 0 is returned. An asset with no 350
            // field set inserts in either state.
            if (gesetzt.Count > 0 && stand != TabellenStand.Voll)
            {
                return 0;
            }

            using var cmd = con.CreateCommand();
            cmd.CommandText = EinfuegeBefehl(gesetzt);
            // firma_id comes from the provider at write time, not from gut.FirmaId, so the row is
            // filed under the company active now.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            // FuelleFelder also adds the Migration 350 parameters, but the INSERT text references
            // only those that GesetzteSpalten350 reported as set.
            FuelleFelder(cmd, gut);
            var benutzer = _userIdProvider();
            cmd.Parameters.AddWithValue("@erstellt_von", benutzer == Guid.Empty ? (object)DBNull.Value : benutzer);

            var ergebnis = await cmd.ExecuteScalarAsync();
            // The scalar is the id from the OUTPUT clause; a null or DBNull result maps to 0.
            return ergebnis == null || ergebnis == DBNull.Value ? 0 : Convert.ToInt32(ergebnis);
        }

        /// <summary>
        /// gelesen must be the row exactly as read earlier and geaendert the desired state, and
        /// geaendert.Id selects the row. The result is Geschrieben only when exactly one row
        /// matched the id, the company and every compared column.
        /// </summary>
        public async Task<AnlagegutAenderungsStand> AendernAsync(Anlagegut gelesen, Anlagegut geaendert)
        {
            // Ein Befehl enthält Firmengrenze und Abgleich aller Felder mit dem gelesenen Stand.
            using var con = _connectionFactory();
            await con.OpenAsync();

            var stand = await TabellenStandAsync(con);
            // A missing table reports the same value as a row that vanished, so callers cannot
            // tell the two apart.
            if (stand == TabellenStand.Fehlt)
                return AnlagegutAenderungsStand.InzwischenGeaendert;
            // In state Ohne350 both the SET list and the WHERE comparison leave out the 350
            // columns; in state Voll both include them.
            var ohne350 = stand == TabellenStand.Ohne350;
            // Set Migration 350 values cannot be stored without those columns, so nothing is updated.
            if (ohne350 && GesetzteSpalten350(geaendert).Count > 0)
                return AnlagegutAenderungsStand.NichtVerfuegbar;

            using var cmd = con.CreateCommand();
            cmd.CommandText = AenderungsBefehl(ohne350);
            cmd.Parameters.AddWithValue("@id", geaendert.Id);
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());

            // New values get @ names and the read values get @alt_ names, so both sets sit in one
            // command without clashing.
            FuelleFelder(cmd, geaendert);
            FuelleFelder(cmd, gelesen, alt: true);

            var zahl = await cmd.ExecuteNonQueryAsync();
            // Zero rows means the row was changed since reading, deleted, or belongs to another
            // company. These cases are not told apart and all report InzwischenGeaendert.
            return zahl == 1 ? AnlagegutAenderungsStand.Geschrieben : AnlagegutAenderungsStand.InzwischenGeaendert;
        }

        /// <summary>Der SET-Teil der UPDATE-Anweisung für die Ursprungsspalten.</summary>
        private static string SetTeil()
        {
            // The parameter names here must match Parameter with alt false, for example @netto for
            // anschaffungskosten_netto. id, firma_id, erstellt_am and erstellt_von are never
            // assigned here.
            return @"
UPDATE dbo.[anlagegueter] SET
    bezeichnung              = @bezeichnung,
    beschreibung             = @beschreibung,
    anschaffungsdatum        = @anschaffungsdatum,
    inbetriebnahme_datum     = @inbetriebnahme_datum,
    anschaffungskosten_netto = @netto,
    nicht_abziehbare_ust     = @nicht_abziehbare_ust,
    bemessungsgrundlage      = @bemessungsgrundlage,
    kategorie                = @kategorie,
    nutzungsdauer_monate     = @nutzungsdauer_monate,
    methode                  = @methode,
    afa_beginn               = @afa_beginn,
    betrieblicher_anteil     = @betrieblicher_anteil,
    abgang_datum             = @abgang_datum,
    abgang_erloes            = @abgang_erloes,
    quell_beleg_id           = @quell_beleg_id,
    regel_version            = @regel_version,
    anlage_steuerdaten_json  = @anlage_steuerdaten_json";
        }

        /// <summary>Die nachgerüsteten Spalten (Migration 350), angehängt an <see cref="SetTeil"/>,
        /// sofern der Bestand (<see cref="TabellenStandAsync"/>) sie hat.</summary>
        private static string SetTeil350()
        {
            // Starts with a comma so it can be appended directly after the last assignment of
            // SetTeil.
            return @",
    inventarnummer           = @inventarnummer,
    standort                 = @standort,
    afa_satz                 = @afa_satz,
    wechsel_linear_ab        = @wechsel_linear_ab,
    abgang_art               = @abgang_art";
        }

        /// <summary>Der Änderungsbefehl. Ohne die 350-Spalten werden diese weder gesetzt noch verglichen.</summary>
        internal static string AenderungsBefehl(bool ohne350 = false)
        {
            // Both the SET text and the WHERE checks draw their columns from AnlagegutAenderung,
            // which keeps the two in step with the parameters FuelleFelder adds.
            IReadOnlyList<string> texte = AnlagegutAenderung.Textspalten;
            var spalten350 = AnlagegutAenderung.SpaltenMigration350;
            // Produces one AND line per compared field. For a column c listed in Textspalten the
            // line reads AND (c = @alt_c COLLATE Latin1_General_100_BIN2 OR (c IS NULL AND @alt_c
            // IS NULL)); for other columns the COLLATE part is missing.
            var pruefung = string.Join(Environment.NewLine, AnlagegutAenderung.Felder
                // Ohne die Migration 350 gibt es diese Spalten nicht, also werden sie nicht verglichen.
                .Where(f => !ohne350 || !spalten350.Contains(f.Spalte))
                .Select(f =>
                {
                    // Textspalten werden binär verglichen, damit auch Groß-/Kleinschreibung zählt.
                    var sortierung = texte.Contains(f.Spalte) ? " " + GenauerVergleich : string.Empty;
                    // The IS NULL branch is needed because NULL = NULL is not true in SQL. Without
                    // it, a field that was NULL when read would never match, and every such update
                    // would report InzwischenGeaendert.
                    return $"  AND ({f.Spalte} = @alt_{f.Spalte}{sortierung} OR ({f.Spalte} IS NULL AND @alt_{f.Spalte} IS NULL))";
                }));

            var setzen = SetTeil() + (ohne350 ? string.Empty : SetTeil350());
            // id and firma_id come first in the WHERE, so a row of another company cannot match
            // even when the id is right.
            return setzen + Environment.NewLine + @"WHERE id = @id AND firma_id = @firma_id" + Environment.NewLine + pruefung + ";";
        }

        /// <summary>Der Einfügebefehl aus der festen Spaltenfolge und den gesetzten nachgerüsteten Spalten.</summary>
        internal static string EinfuegeBefehl(System.Collections.Generic.IEnumerable<string> neueSpalten)
        {
            // Die nachgerüsteten Spalten folgen in der Reihenfolge von SpaltenMigration350; ungesetzt
            // schreibt die Datenbank ihren Standard.
            var spalten350 = AnlagegutAenderung.SpaltenMigration350;
            // Only names that also appear in SpaltenMigration350 are kept. Unknown names are
            // dropped, and the column order follows SpaltenMigration350, not the order the caller
            // passed.
            var titel = new HashSet<string>(neueSpalten, StringComparer.Ordinal);
            var spalten = EinfuegeSpalten.Concat(spalten350.Where(titel.Contains)).ToList();
            // Each value is the column name prefixed with @, except @netto, mirroring Parameter.
            // Example: input standort gives the fixed columns plus standort, with values
            // @firma_id, …, @netto, …, @standort.
            var werte = spalten.Select(s => s == "anschaffungskosten_netto" ? "@netto" : "@" + s);
            return "INSERT INTO dbo.[anlagegueter]" + Environment.NewLine +
                                   "    (" + string.Join(", ", spalten) + ")" + Environment.NewLine +
                                   "OUTPUT INSERTED.id" + Environment.NewLine +
                                   "VALUES" + Environment.NewLine +
                                   "    (" + string.Join(", ", werte) + ");";
        }

        /// <summary>Die nachgerüsteten Spalten mit <b>gesetztem Wert</b>; sie kommen in die INSERT-Spaltenliste.</summary>
        internal static IReadOnlyList<string> GesetzteSpalten350(Anlagegut g)
        {
            // Text fields count as set when Ordnungsangabe returns a non-null value for them; the
            // numeric and enum fields count when they hold a value.
            var gesetzt = new List<string>();
            if (Anlagegut.Ordnungsangabe(g.Inventarnummer) != null)
            {
                gesetzt.Add("inventarnummer");
            }
            if (Anlagegut.Ordnungsangabe(g.Standort) != null)
            {
                gesetzt.Add("standort");
            }
            if (g.AfaSatz.HasValue)
            {
                gesetzt.Add("afa_satz");
            }
            if (g.WechselLinearAb.HasValue)
            {
                gesetzt.Add("wechsel_linear_ab");
            }
            if (g.AbgangArt.HasValue)
            {
                gesetzt.Add("abgang_art");
            }
            return gesetzt;
        }

        /// <summary>Die feste Spaltenliste des Einfügebefehls; <c>anschaffungskosten_netto</c> belegt der
        /// Parameter <c>@netto</c>.</summary>
        private static readonly string[] EinfuegeSpalten =
        {
            "firma_id", "bezeichnung", "beschreibung",
            "anschaffungsdatum", "inbetriebnahme_datum",
            "anschaffungskosten_netto", "nicht_abziehbare_ust", "bemessungsgrundlage",
            "kategorie", "nutzungsdauer_monate", "methode", "afa_beginn",
            "betrieblicher_anteil", "abgang_datum", "abgang_erloes",
            "quell_beleg_id", "regel_version", "erstellt_von", "anlage_steuerdaten_json",
        };

        /// <summary>Parametername zu einer Spalte: "@" für den neuen Wert (<c>@netto</c> für
        /// <c>anschaffungskosten_netto</c>), "@alt_" für den Vergleichswert aus der Lese-Zeit.</summary>
        private static string Parameter(string spalte, bool alt = false)
        {
            // Example: Parameter("anschaffungskosten_netto") gives @netto, while
            // Parameter("anschaffungskosten_netto", true) gives @alt_anschaffungskosten_netto,
            // which matches the @alt_ names AenderungsBefehl builds from the column name.
            return (alt ? "@alt_" : "@") + (!alt && spalte == "anschaffungskosten_netto" ? "netto" : spalte);
        }

        /// <summary>Binäre Sortierung für den exakten Vergleich von Textspalten.</summary>
        internal const string GenauerVergleich = "COLLATE Latin1_General_100_BIN2";

        /// <summary>
        /// Adds one parameter per column, named by Parameter. An update calls this twice, once for
        /// the new values and once with alt; an insert calls it once. Dates are cut to their Date
        /// part and nulls become DBNull.Value.
        /// </summary>
        internal static void FuelleFelder(SqlCommand cmd, Anlagegut g, bool alt = false)
        {
            // A null Bezeichnung is sent as an empty string, which is also what LiesBestand
            // returns for a NULL column.
            cmd.Parameters.AddWithValue(Parameter("bezeichnung", alt), g.Bezeichnung ?? string.Empty);
            cmd.Parameters.AddWithValue(Parameter("beschreibung", alt), (object?)g.Beschreibung ?? DBNull.Value);
            cmd.Parameters.AddWithValue(Parameter("anschaffungsdatum", alt), g.Anschaffungsdatum.Date);
            cmd.Parameters.AddWithValue(Parameter("inbetriebnahme_datum", alt),
                g.InbetriebnahmeDatum == null ? (object)DBNull.Value : g.InbetriebnahmeDatum.Value.Date);
            cmd.Parameters.AddWithValue(Parameter("anschaffungskosten_netto", alt), g.AnschaffungskostenNetto);
            cmd.Parameters.AddWithValue(Parameter("nicht_abziehbare_ust", alt), g.NichtAbziehbareUst);
            cmd.Parameters.AddWithValue(Parameter("bemessungsgrundlage", alt), g.Bemessungsgrundlage);
            cmd.Parameters.AddWithValue(Parameter("kategorie", alt), (object?)g.Kategorie ?? DBNull.Value);
            cmd.Parameters.AddWithValue(Parameter("nutzungsdauer_monate", alt), g.NutzungsdauerMonate);
            // Methode is stored as its integer value, matching the cast back to AfaMethode in
            // LiesBestand.
            cmd.Parameters.AddWithValue(Parameter("methode", alt), (int)g.Methode);
            cmd.Parameters.AddWithValue(Parameter("afa_beginn", alt), g.AfaBeginn.Date);
            cmd.Parameters.AddWithValue(Parameter("betrieblicher_anteil", alt), g.BetrieblicherAnteil);
            cmd.Parameters.AddWithValue(Parameter("abgang_datum", alt),
                g.AbgangDatum == null ? (object)DBNull.Value : g.AbgangDatum.Value.Date);
            cmd.Parameters.AddWithValue(Parameter("abgang_erloes", alt),
                g.AbgangErloes == null ? (object)DBNull.Value : g.AbgangErloes.Value);
            cmd.Parameters.AddWithValue(Parameter("quell_beleg_id", alt),
                g.QuellBelegId == null ? (object)DBNull.Value : g.QuellBelegId.Value);
            cmd.Parameters.AddWithValue(Parameter("regel_version", alt), (object?)g.RegelVersion ?? DBNull.Value);
            // Size -1 types the parameter as NVARCHAR(MAX) explicitly instead of leaving the type
            // to AddWithValue inference.
            cmd.Parameters.Add(Parameter("anlage_steuerdaten_json", alt), SqlDbType.NVarChar, -1).Value =
                (object?)g.AnlageSteuerdatenJson ?? DBNull.Value;

            // Only the new values of Inventarnummer and Standort are passed through
            // Ordnungsangabe; the alt values keep the text as read.
            cmd.Parameters.AddWithValue(Parameter("inventarnummer", alt), IddOderNull(g.Inventarnummer, alt));
            cmd.Parameters.AddWithValue(Parameter("standort", alt), IddOderNull(g.Standort, alt));
            cmd.Parameters.AddWithValue(Parameter("afa_satz", alt), g.AfaSatz == null ? (object)DBNull.Value : g.AfaSatz.Value);
            cmd.Parameters.AddWithValue(Parameter("wechsel_linear_ab", alt), g.WechselLinearAb == null ? (object)DBNull.Value : g.WechselLinearAb.Value);
            cmd.Parameters.AddWithValue(Parameter("abgang_art", alt), g.AbgangArt == null ? (object)DBNull.Value : (int)g.AbgangArt.Value);
        }

        /// <summary>Der neue Wert geht durch <see cref="Anlagegut.Ordnungsangabe"/>; der Vergleichswert
        /// bleibt der gelesene Rohtext.</summary>
        private static object IddOderNull(string? text, bool ohneAngabeprüfung)
        {
            // The compare value must equal the text as it was read, so it is not normalised.
            // Normalising it could make the WHERE miss a stored value and report InzwischenGeaendert.
            var wert = ohneAngabeprüfung ? text : Anlagegut.Ordnungsangabe(text);
            // A null result, from a null input or from Ordnungsangabe, is written as DBNull.
            return wert == null ? (object)DBNull.Value : wert;
        }

        /// <summary>Spaltenstand des Anlagenregisters in der Datenbank.</summary>
        private enum TabellenStand
        {
            /// <summary>Die Tabelle fehlt.</summary>
            Fehlt,

            /// <summary>Die Tabelle ist da, mindestens eine Spalte der Migration 350 fehlt.</summary>
            Ohne350,

            /// <summary>Die Tabelle und alle Spalten der Migration 350 sind da.</summary>
            Voll,
        }

        /// <summary>Fragt in einem Befehl, ob die Tabelle und alle Spalten der Migration 350 vorhanden sind.</summary>
        private static async Task<TabellenStand> TabellenStandAsync(SqlConnection con)
        {
            // COL_LENGTH returns NULL when the column or the table is absent, so each term is true
            // for a missing column.
            const string Nein = "COL_LENGTH(@n, N'{0}') IS NULL";
            // Joined with OR, the test is true as soon as any one Migration 350 column is missing.
            var zuPruefen = string.Join(" OR ", AnlagegutAenderung.SpaltenMigration350.Select(s => string.Format(Nein, s)));

            using var cmd = con.CreateCommand();
            // CASE results 0, 1 and 2 map to Fehlt, Ohne350 and Voll in their declaration order.
            // The table check comes first, so a missing table is never reported as Ohne350.
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 WHEN " + zuPruefen + " THEN 1 ELSE 2 END;";
            cmd.Parameters.AddWithValue("@n", "dbo.anlagegueter");
            // Any result that is not an int maps to 0, which is Fehlt.
            return (TabellenStand)(await cmd.ExecuteScalarAsync() is int s ? s : 0);
        }

        /// <summary>
        /// Ordinals 21 to 25 are read as inventarnummer, standort, afa_satz, wechsel_linear_ab and
        /// abgang_art. This order therefore has to match SpaltenMigration350 as used in Spalten350.
        /// </summary>
        private static Anlagegut Lies(IDataRecord r)
        {
            var g = LiesBestand(r);

            // Die nachgerüsteten Spalten nur, wenn die Abfrage sie mitgewählt hat (Voll).
            if (r.FieldCount <= 21)
            {
                // In state Ohne350 the reader has exactly 21 fields, and the Migration 350
                // properties are left unset.
                return g;
            }
            g.Inventarnummer = r.IsDBNull(21) ? null : r.GetString(21);
            g.Standort = r.IsDBNull(22) ? null : r.GetString(22);
            // Values go through Convert, so the property receives decimal or int whatever numeric
            // type the column returns.
            g.AfaSatz = r.IsDBNull(23) ? (decimal?)null : Convert.ToDecimal(r.GetValue(23));
            g.WechselLinearAb = r.IsDBNull(24) ? (int?)null : Convert.ToInt32(r.GetValue(24));
            g.AbgangArt = r.IsDBNull(25) ? (AnlageAbgangArt?)null : (AnlageAbgangArt)Convert.ToInt32(r.GetValue(25));
            return g;
        }

        /// <summary>Liest die Ursprungsspalten (0 bis 20) einer Zeile.</summary>
        private static Anlagegut LiesBestand(IDataRecord r)
        {
            // NULL columns map to fallbacks: 0 for ids and amounts, an empty string for
            // Bezeichnung, default for the non-nullable dates, AfaMethode.Linear for Methode and
            // 100 for BetrieblicherAnteil. Nullable properties stay null.
            return new Anlagegut
            {
                Id = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0)),
                FirmaId = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1)),
                Bezeichnung = r.IsDBNull(2) ? string.Empty : r.GetString(2),
                Beschreibung = r.IsDBNull(3) ? null : r.GetString(3),
                Anschaffungsdatum = r.IsDBNull(4) ? default : Convert.ToDateTime(r.GetValue(4)),
                InbetriebnahmeDatum = r.IsDBNull(5) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(5)),
                AnschaffungskostenNetto = r.IsDBNull(6) ? 0m : Convert.ToDecimal(r.GetValue(6)),
                NichtAbziehbareUst = r.IsDBNull(7) ? 0m : Convert.ToDecimal(r.GetValue(7)),
                Bemessungsgrundlage = r.IsDBNull(8) ? 0m : Convert.ToDecimal(r.GetValue(8)),
                Kategorie = r.IsDBNull(9) ? null : r.GetString(9),
                NutzungsdauerMonate = r.IsDBNull(10) ? 0 : Convert.ToInt32(r.GetValue(10)),
                Methode = r.IsDBNull(11) ? AfaMethode.Linear : (AfaMethode)Convert.ToInt32(r.GetValue(11)),
                AfaBeginn = r.IsDBNull(12) ? default : Convert.ToDateTime(r.GetValue(12)),
                BetrieblicherAnteil = r.IsDBNull(13) ? 100m : Convert.ToDecimal(r.GetValue(13)),
                AbgangDatum = r.IsDBNull(14) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(14)),
                AbgangErloes = r.IsDBNull(15) ? (decimal?)null : Convert.ToDecimal(r.GetValue(15)),
                QuellBelegId = r.IsDBNull(16) ? (int?)null : Convert.ToInt32(r.GetValue(16)),
                RegelVersion = r.IsDBNull(17) ? null : r.GetString(17),
                ErstelltAm = r.IsDBNull(18) ? default : Convert.ToDateTime(r.GetValue(18)),
                ErstelltVon = r.IsDBNull(19) ? (Guid?)null : r.GetGuid(19),
                AnlageSteuerdatenJson = r.IsDBNull(20) ? null : r.GetString(20),
            };
        }
    }
}
