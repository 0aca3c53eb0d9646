using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.Services
{
    /// <summary>
    /// Erhebt, welche Datenbanken eines SQL-Server-Ziels schon belegt sind.
    /// Nur lesend: kein <c>USE</c>, kein Schreiben. Eine Datenbank ist nur <i>bekannt</i>, wenn der
    /// Dienst sie kennzeichnende Merkmale hat oder ihren Inhalt sichtbar lesen kann - sonst
    /// <see cref="SqlDatenbankArt.KeinZugriff"/>. Fehlender Name heisst niemals "ist frei".
    /// </summary>
    public static class SqlServerBestandsaufnahme
    {
        /// <summary>Oberste Seitengrenze der Datenbankliste.</summary>
        public const int MaxDatenbanken = 60;

        /// <summary>
        /// Prueft den Server und listet seine Datenbanken auf. <paramref name="nurZiel"/> beschraenkt
        /// die naehere Untersuchung auf die Zieldatenbank; die uebrigen Datenbanken erscheinen dann
        /// nur mit ihrem Zustand als ungeprueft.
        /// Oeffnet eine eigene Verbindung zu <c>master</c> und schliesst sie wieder.
        /// </summary>
        public static async Task<SqlServerBefund> PruefenAsync(SqlServerConnectionOptions opts, CancellationToken ct = default, bool nurZiel = false)
        {
            // An ArgumentException from building the connection string is reported as an input
            // error, and no connection is attempted.
            string masterConn;
            try { masterConn = SqlServerConnectionService.BuildMasterConnectionString(opts); }
            catch (ArgumentException ex)
            {
                return new SqlServerBefund { Fehler = SqlPruefFehler.Eingabe, Meldung = ex.Message };
            }
            // A missing name becomes "". That matches no database in the queries, and the separate
            // lookup for the target is skipped.
            string ziel = (opts.DatabaseName ?? "").Trim();
            try
            {
                await using SqlConnection con = new SqlConnection(masterConn);
                await con.OpenAsync(ct);

                string? servername = null, produkt = null, edition = null, kollation = null;
                int? masterRecht = null, datenbankRecht = null, alleSehen = null;
                await using (var cmd = new SqlCommand(
                    "SELECT CAST(@@SERVERNAME AS nvarchar(256)),\r\n" +
                    "                             CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(50)),\r\n" +
                    "                             CAST(SERVERPROPERTY('Edition') AS nvarchar(200)),\r\n" +
                    "                             CAST(SERVERPROPERTY('Collation') AS nvarchar(128)),\r\n" +
                    "                             HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE'),\r\n" +
                    "                             HAS_PERMS_BY_NAME(NULL, 'DATABASE', 'CREATE DATABASE'),\r\n" +
                    "                             HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW ANY DATABASE');", con) { CommandTimeout = 15 })
                await using (var r = await cmd.ExecuteReaderAsync(ct))
                {
                    // If no row comes back, every server value stays null. This yields a
                    // case-insensitive comparison and an unknown right to create databases.
                    if (await r.ReadAsync(ct))
                    {
                        servername = Text(r, 0);
                        produkt = Text(r, 1);
                        edition = Text(r, 2);
                        kollation = Text(r, 3);
                        masterRecht = Zahl(r, 4);
                        datenbankRecht = Zahl(r, 5);
                        alleSehen = Zahl(r, 6);
                    }
                }

                // A null collation counts as case-insensitive.
                bool gkUnterscheidend = GrossKleinUnterscheidend(kollation);
                var vergleich = gkUnterscheidend ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

                // Roh-Liste aller Benutzerdatenbanken: Name, Zustand, Zugriff.
                var roh = new List<(string Name, string State, bool? Zugriff)>();
                int anzahlGesamt = 0;
                await using (var cmd = new SqlCommand(
                    // Die Seitengrenze liegt in der Abfrage: HAS_DBACCESS wird nur fuer die ersten MaxDatenbanken
                    // Namen und fuer die Zieldatenbank ermittelt, alle uebrigen Zeilen werden nur mitgezaehlt.
                    "SELECT name, state_desc,\r\n" +
                    "                             CASE WHEN (@nurZiel = 0 AND rn <= @max) OR name = @ziel THEN HAS_DBACCESS(name) END\r\n" +
                    "                      FROM (SELECT name, state_desc, ROW_NUMBER() OVER (ORDER BY name) AS rn\r\n" +
                    "                            FROM sys.databases WHERE database_id > 4) AS d\r\n" +
                    "                      ORDER BY name;", con) { CommandTimeout = 15 })
                {
                    cmd.Parameters.Add("@nurZiel", SqlDbType.Bit).Value = nurZiel;
                    cmd.Parameters.Add("@max", SqlDbType.Int).Value = MaxDatenbanken;
                    cmd.Parameters.Add("@ziel", SqlDbType.NVarChar, 128).Value = ziel;
                    await using var r = await cmd.ExecuteReaderAsync(ct);
                    while (await r.ReadAsync(ct))
                    {
                        anzahlGesamt++;
                        string name = r.GetString(0);
                        // Rows past MaxDatenbanken are dropped, but the target database is kept
                        // wherever it sorts. This uses the server's case rule, so it can sit
                        // beyond the page. anzahlGesamt still counts every row.
                        if (roh.Count < MaxDatenbanken || string.Equals(name, ziel, vergleich))
                            roh.Add((name, Text(r, 1) ?? "", Zahl(r, 2) is int zugriff ? zugriff == 1 : (bool?)null));
                    }
                }

                // Ohne das Recht, alle Datenbanken zu sehen, kann die Zieldatenbank in der Liste fehlen,
                // obwohl sie existiert und zugaenglich ist - dann wird sie einzeln erfragt.
                if (alleSehen == 0 && ziel.Length > 0 && !roh.Any(x => x.Name.Equals(ziel, vergleich)))
                {
                    // Runs only when VIEW ANY DATABASE is known to be 0. A NULL result from the
                    // permission check does not trigger this lookup.
                    await using (var cmd = new SqlCommand("SELECT HAS_DBACCESS(@ziel);", con) { CommandTimeout = 15 })
                    {
                        cmd.Parameters.Add("@ziel", SqlDbType.NVarChar, 128).Value = ziel;
                        object? treffer = await cmd.ExecuteScalarAsync(ct);
                        if (treffer is not null && treffer is not DBNull && Convert.ToInt32(treffer, System.Globalization.CultureInfo.InvariantCulture) == 1)
                        {
                            // Added only when HAS_DBACCESS returned exactly 1. It is appended
                            // after the sorted list, so it appears last. It also counts toward the
                            // total.
                            roh.Add((ziel, "ONLINE", true));
                            anzahlGesamt++;
                        }
                    }
                }

                // Nur Ziel-Erhebung: nur die Zieldatenbank wird naeher untersucht.
                var datenbanken = nurZiel
                    ? await NurZielEinordnenAsync(con, roh, ziel, vergleich, ct)
                    : await EinordnenAlleAsync(con, roh, ct);

                return new SqlServerBefund
                {
                    Erreichbar = true,
                    Servername = servername,
                    ProduktVersion = produkt,
                    Edition = edition,
                    // Eines der beiden Rechte genuegt; fehlt das Serverrecht sicher, heisst es nein, sonst bleibt es unklar.
                    DarfDatenbankAnlegen = masterRecht == 1 || datenbankRecht == 1 ? true
                        : masterRecht == 0 ? false : (bool?)null,
                    GrossKleinUnterscheidend = gkUnterscheidend,
                    Datenbanken = datenbanken,
                    WeitereDatenbanken = Math.Max(0, anzahlGesamt - datenbanken.Count),
                    ListeEingeschraenkt = alleSehen == 0,
                    GeprueftFuer = ziel
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (SqlException ex)
            {
                return new SqlServerBefund
                {
                    Fehler = FehlerArt(ex.Number, ex.Message), Meldung = ex.Message,
                    SqlFehlernummer = ex.Number
                };
            }
            catch (Exception ex)
            {
                return new SqlServerBefund { Fehler = FehlerArt(null, ex.Message), Meldung = ex.Message };
            }
        }

        /// <summary>
        /// Ordnet nur die genannten Datenbanken ein, ohne die uebrigen des Servers zu erheben.
        /// Oeffnet eine eigene Verbindung zu <c>master</c> und schliesst sie wieder.
        /// </summary>
        public static async Task<IReadOnlyList<SqlDatenbankEintrag>> EinordnenAsync(SqlServerConnectionOptions opts, IReadOnlyList<string> namen, CancellationToken ct = default)
        {
            // A null or empty list returns at once, without opening a connection.
            if (namen is null || namen.Count == 0) return Array.Empty<SqlDatenbankEintrag>();

            await using SqlConnection con = new SqlConnection(SqlServerConnectionService.BuildMasterConnectionString(opts));
            await con.OpenAsync(ct);

            var roh = new List<(string Name, string State, bool? Zugriff)>();
            // Duplicates are removed with ordinal comparison. Whether a name matches a database is
            // decided by the server's collation in the IN list.
            string liste = string.Join(", ", namen.Distinct(StringComparer.Ordinal).Select(Literal));
            await using (var cmd = new SqlCommand(
                "SELECT name, state_desc, HAS_DBACCESS(name) FROM sys.databases WHERE database_id > 4 AND name IN (" + liste + ") ORDER BY name;", con) { CommandTimeout = 60 })
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                    roh.Add((r.GetString(0), Text(r, 1) ?? "", Zahl(r, 2) == 1));
            }
            return await EinordnenAlleAsync(con, roh, ct);
        }

        /// <summary>
        /// Ordnet die Roh-Liste ein - nur die Zieldatenbank wird untersucht; alle uebrigen erscheinen
        /// mit ihrem Zustand, ohne dass ihr Inhalt gelesen wird.
        /// </summary>
        private static async Task<List<SqlDatenbankEintrag>> NurZielEinordnenAsync(SqlConnection con,
            List<(string Name, string State, bool? Zugriff)> roh, string ziel, StringComparison vergleich, CancellationToken ct)
        {
            // Die Zieldatenbank wird mit derselben Gross-/Kleinschreibungsregel gesucht wie auf dem Server.
            var eintraege = await EinordnenAlleAsync(con, roh.Where(r => string.Equals(r.Name, ziel, vergleich)).ToList(), ct);
            // Keeps the order of roh, which is the server's ORDER BY name.
            var ergebnis = new List<SqlDatenbankEintrag>(roh.Count);
            foreach (var (name, zustand, _) in roh)
            {
                // Ordinal comparison is enough here, because both names come from the same roh
                // list.
                var eintrag = eintraege.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.Ordinal));
                if (eintrag is not null) { ergebnis.Add(eintrag); continue; }
                // Fuer jede andere Datenbank rechtfertigt ihr blosses Erscheinen keine
                // Gewissheit ueber ihren Inhalt - kein weiteres Lesen.
                ergebnis.Add(new SqlDatenbankEintrag
                {
                    Name = name,
                    Art = !IstOnline(zustand) ? SqlDatenbankArt.NichtOnline
                        : SqlDatenbankArt.Ungeprueft,
                    Zustand = zustand
                });
            }
            return ergebnis;
        }

        /// <summary>
        /// Ordnet die Roh-Liste ein: Die Merkmale aller zugaenglichen Datenbanken werden in einer
        /// gemeinsamen Abfrage gelesen, bei einem Fehlschlag je Datenbank einzeln. Fuer erkannte
        /// BribeRio-Datenbanken werden danach Schemaversion und Kontenzahl nachgelesen.
        /// Die Reihenfolge bleibt die der Roh-Liste.
        /// </summary>
        private static async Task<List<SqlDatenbankEintrag>> EinordnenAlleAsync(SqlConnection con,
            List<(string Name, string State, bool? Zugriff)> roh, CancellationToken ct)
        {
            var ergebnis = new Dictionary<string, SqlDatenbankEintrag>(StringComparer.Ordinal);
            var zuPruefen = new List<string>();
            foreach (var (name, zustand, zugriff) in roh)
            {
                // Nicht online / nicht zugaenglich: nur als solche anzeigen.
                if (!IstOnline(zustand)) { ergebnis[name] = new SqlDatenbankEintrag { Name = name, Art = SqlDatenbankArt.NichtOnline, Zustand = zustand }; continue; }
                // Only an explicit false skips the check. An unknown access value (null) is still
                // examined.
                if (zugriff is false) { ergebnis[name] = new SqlDatenbankEintrag { Name = name, Art = SqlDatenbankArt.KeinZugriff, Zustand = zustand }; continue; }
                zuPruefen.Add(name);
            }

            var merkmale = new Dictionary<string, Merkmale>(StringComparer.Ordinal);
            bool ausserHausgrenze = false;
            if (zuPruefen.Count > 0)
            {
                // One database that cannot be read makes the whole UNION ALL fail. The retry then
                // runs one database at a time. A database that still fails has no entry and is
                // classified as KeinZugriff.
                try { await MerkmaleLesenAsync(con, zuPruefen, merkmale, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { ausserHausgrenze = true; }
                if (ausserHausgrenze)
                {
                    // Eine einzelne misslingende Datenbank verwirft nicht den Befund aller anderen:
                    // die Merkmale werden dann je Datenbank gelesen.
                    merkmale.Clear();
                    foreach (string name in zuPruefen)
                    {
                        try { await MerkmaleLesenAsync(con, new List<string> { name }, merkmale, ct); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch { }
                    }
                }
            }
            var offen = new List<(string Name, Merkmale M)>();
            foreach (string name in zuPruefen)
            {
                // Every name in roh must end up in ergebnis, because the final Select indexes
                // ergebnis by name. Each branch here and above sets an entry.
                if (!merkmale.TryGetValue(name, out var m))
                { ergebnis[name] = new SqlDatenbankEintrag { Name = name, Art = SqlDatenbankArt.KeinZugriff }; continue; }
                var art = Einordnen(m.Schema, m.Historie, m.Konten, m.Firmen, m.Objekte, m.Sichtbar);
                if (art == SqlDatenbankArt.BribeRio)
                    offen.Add((name, m)); // Schemaversion und Konten werden unten nachgelesen
                else
                    ergebnis[name] = new SqlDatenbankEintrag { Name = name, Art = art, Tabellen = m.Tabellen };
            }

            var details = new Dictionary<string, (int? Version, int? Konten)>(StringComparer.Ordinal);
            if (offen.Count > 0)
            {
                bool detailsFehlgeschlagen = false;
                try { await DetailsLesenAsync(con, offen, details, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { detailsFehlgeschlagen = true; }
                if (detailsFehlgeschlagen)
                {
                    details.Clear();
                    foreach (var eintrag in offen)
                    {
                        try { await DetailsLesenAsync(con, new List<(string Name, Merkmale M)> { eintrag }, details, ct); }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                        catch { }
                    }
                }
            }
            foreach (var (name, m) in offen)
            {
                // A database that is missing from details after the retry keeps its BribeRio
                // classification. Its version and account count stay null, and DetailsUnbekannt is
                // set.
                bool bekannt = details.TryGetValue(name, out var d);
                ergebnis[name] = new SqlDatenbankEintrag
                {
                    Name = name, Art = SqlDatenbankArt.BribeRio, Tabellen = m.Tabellen,
                    SchemaVersion = bekannt ? d.Version : null, Benutzer = bekannt ? d.Konten : null,
                    DetailsUnbekannt = !bekannt
                };
            }

            // Reihenfolge der Uebersicht bleibt die des Servers (ORDER BY name).
            return roh.Select(r => ergebnis[r.Name]).ToList();
        }

        /// <summary>Liest die kennzeichnenden Merkmale der genannten Datenbanken in einer gemeinsamen
        /// Abfrage. Nur ein vollstaendig gelesenes Ergebnis wird in <paramref name="ziel"/> uebernommen.</summary>
        private static async Task MerkmaleLesenAsync(SqlConnection con, List<string> namen, Dictionary<string, Merkmale> ziel, CancellationToken ct)
        {
            var teile = namen.Select(name =>
            {
                string db = Bezeichner(name);
                string dbText = Literal(db);
                // Places the table inside the quoted name before the closing quote. Example:
                // "Kasse" becomes N'[Kasse].dbo.[oo_users]'. The fixed table names contain no
                // quote or bracket, so no further escaping is applied.
                string Tabelle(string tabelle) => dbText.Insert(dbText.Length - 1, ".dbo.[" + tabelle + "]");
                return $"SELECT {Literal(name)},\r\n" +
                       $"                          (SELECT COUNT(*) FROM {db}.sys.tables WHERE is_ms_shipped = 0),\r\n" +
                       $"                          (SELECT COUNT(*) FROM {db}.sys.objects WHERE is_ms_shipped = 0 AND parent_object_id = 0)\r\n" +
                       $"                            + (SELECT COUNT(*) FROM {db}.sys.types WHERE is_user_defined = 1),\r\n" +
                       $"                          ISNULL(HAS_PERMS_BY_NAME({Literal(name)}, N'DATABASE', N'VIEW DEFINITION'), 0),\r\n" +
                       $"                          CASE WHEN OBJECT_ID({Tabelle("__SchemaVersion")}, N'U') IS NULL THEN 0 ELSE 1 END,\r\n" +
                       $"                          CASE WHEN OBJECT_ID({Tabelle("__SqlMigrationsHistory")}, N'U') IS NULL THEN 0 ELSE 1 END,\r\n" +
                       $"                          CASE WHEN OBJECT_ID({Tabelle("oo_users")}, N'U') IS NULL THEN 0 ELSE 1 END,\r\n" +
                       $"                          CASE WHEN OBJECT_ID({Tabelle("Firmen")}, N'U') IS NULL THEN 0 ELSE 1 END";
            });

            var gelesen = new Dictionary<string, Merkmale>(StringComparer.Ordinal);
            await using (var cmd = new SqlCommand(string.Join("\nUNION ALL\n", teile) + ";", con) { CommandTimeout = 60 })
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                {
                    gelesen[r.GetString(0)] = new Merkmale(
                        Convert.ToInt32(r.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
                        Convert.ToInt32(r.GetValue(2), System.Globalization.CultureInfo.InvariantCulture),
                        Convert.ToInt32(r.GetValue(3), System.Globalization.CultureInfo.InvariantCulture) == 1,
                        r.GetInt32(4) == 1,
                        r.GetInt32(5) == 1,
                        r.GetInt32(6) == 1,
                        r.GetInt32(7) == 1);
                }
            }
            // Copied only after the reader has finished. An exception during reading leaves ziel
            // unchanged, so the caller's per-database retry starts from the state it cleared.
            foreach (var (name, m) in gelesen)
                ziel[name] = m;
        }

        /// <summary>Liest Schemaversion und Kontenzahl der genannten Datenbanken in einer gemeinsamen
        /// Abfrage. Nur ein vollstaendig gelesenes Ergebnis wird in <paramref name="ziel"/> uebernommen.</summary>
        private static async Task DetailsLesenAsync(SqlConnection con, List<(string Name, Merkmale M)> datenbanken,
            Dictionary<string, (int? Version, int? Konten)> ziel, CancellationToken ct)
        {
            var teile = datenbanken.Select(d =>
            {
                string db = Bezeichner(d.Name);
                // The lookup reads only the row with Id 1. If that row is missing, the subquery
                // yields NULL and Zahl turns it into null. A table that is absent is never
                // referenced, so the query does not fail on it.
                string version = d.M.Schema
                    ? "(SELECT TOP (1) SchemaVersion FROM " + db + ".dbo.[__SchemaVersion] WHERE Id = 1)"
                    : "CAST(NULL AS int)";
                string konten = d.M.Konten
                    ? "(SELECT COUNT(*) FROM " + db + ".dbo.[oo_users])"
                    : "CAST(NULL AS int)";
                return $"SELECT {Literal(d.Name)}, {version}, {konten}";
            });

            var gelesen = new Dictionary<string, (int? Version, int? Konten)>(StringComparer.Ordinal);
            await using (var cmd = new SqlCommand(string.Join("\nUNION ALL\n", teile) + ";", con) { CommandTimeout = 30 })
            await using (var r = await cmd.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                    gelesen[r.GetString(0)] = (Zahl(r, 1), Zahl(r, 2));
            }
            foreach (var (name, werte) in gelesen)
                ziel[name] = werte;
        }

        /// <summary>Kennzeichnende Merkmale einer Datenbank: Tabellen- und Objektzahl, ob ihre Definition
        /// sichtbar ist, und welche der Kennzeichen-Tabellen vorhanden sind.</summary>
        private readonly record struct Merkmale(int Tabellen, int Objekte, bool Sichtbar, bool Schema, bool Historie, bool Konten, bool Firmen);

        /// <summary>Eine Datenbank einsortieren: <c>oo_users</c> und <c>Firmen</c> zusammen, oder Version
        /// bzw. Historie mit einer der beiden, kennzeichnen BribeRio.</summary>
        public static SqlDatenbankArt Einordnen(bool schemaVersion, bool migrationsHistorie, bool ooUsers, bool firmen, int objekte, bool definitionSichtbar = true)
        {
            // The markers are checked before visibility, so a database can be BribeRio even when
            // its definition is not visible. Example: Firmen together with __SchemaVersion counts
            // as BribeRio. __SchemaVersion together with the history table, without either user
            // table, does not.
            if ((ooUsers && firmen) || ((schemaVersion || migrationsHistorie) && (ooUsers || firmen)))
                return SqlDatenbankArt.BribeRio;
            // Without VIEW DEFINITION an object count of 0 proves nothing. Such a database is
            // never reported as Leer.
            if (!definitionSichtbar) return SqlDatenbankArt.KeinZugriff;
            // objekte counts top-level user objects plus user-defined types. A database holding
            // only a user type is therefore Fremd.
            if (objekte > 0) return SqlDatenbankArt.Fremd;
            return SqlDatenbankArt.Leer;
        }

        /// <summary>Ob eine Kollation Gross-/Kleinschreibung unterscheidet: das gilt fuer Kollationen mit
        /// <c>_CS</c> sowie fuer binaere Kollationen (<c>_BIN</c>, <c>_BIN2</c>).</summary>
        public static bool GrossKleinUnterscheidend(string? sortierung)
        {
            string name = sortierung ?? "";
            // "_BIN" also matches "_BIN2". Example: Latin1_General_CS_AS and Latin1_General_BIN2
            // both return true.
            return name.Contains("_CS", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("_BIN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Ordnet SQL-Fehlernummer bzw. Meldungstext einer Pruefart zu - mit Textsuche als Ausweichweg.</summary>
        public static SqlPruefFehler FehlerArt(int? nummer, string? meldung)
        {
            // The numbers are matched against SqlException.Number. The text search handles errors
            // without a number and numbers not listed here.
            switch (nummer)
            {
                case 18456: case 18470: case 18487: case 18488: return SqlPruefFehler.AnmeldungAbgelehnt;
                // Written 04060, which is decimal 4060 in C#; the leading zero has no other
                // meaning.
                case 04060: return SqlPruefFehler.AnmeldungAbgelehnt;      // Zieldatenbank nicht zugaenglich
                case -2: return SqlPruefFehler.Zeitueberschreitung;
                case 18452: return SqlPruefFehler.FremdeDomaene;
                case -1: case 2: case 26: case 40: case 53: case 10060: case 10061: case 11001: return SqlPruefFehler.NichtErreichbar;
            }
            string m = meldung ?? "";
            if (m.Contains("untrusted domain", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("nicht vertrauenswürdig", StringComparison.OrdinalIgnoreCase))
                return SqlPruefFehler.FremdeDomaene;
            if (m.Contains("timeout", StringComparison.OrdinalIgnoreCase) || m.Contains("Zeitüberschreitung", StringComparison.OrdinalIgnoreCase))
                return SqlPruefFehler.Zeitueberschreitung;
            return SqlPruefFehler.Unbekannt;
        }

        /// <summary><c>SERVERPROPERTY('ProductVersion')</c> -> Hauptversion (16 = 2022).</summary>
        public static int? Hauptversion(string? produktVersion)
        {
            if (string.IsNullOrWhiteSpace(produktVersion)) return null;
            // Example: "16.0.1000.6" gives 16. A first part that is not an integer gives null.
            string ersteZahl = produktVersion.Split('.')[0];
            return int.TryParse(ersteZahl, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : null;
        }

        /// <summary>Die Hauptversion als Produktname ("SQL Server 2022").
        /// Unbekannte Hauptversionen ergeben <c>null</c>.</summary>
        public static string? Produktname(int? hauptversion) => hauptversion switch
        {
            17 => "SQL Server 2025",
            16 => "SQL Server 2022",
            15 => "SQL Server 2019",
            14 => "SQL Server 2017",
            13 => "SQL Server 2016",
            12 => "SQL Server 2014",
            11 => "SQL Server 2012",
            _  => null
        };


        /// <summary>Bezeichner in eckige Klammern einfassen (Doppelabschluss).</summary>
        public static string Bezeichner(string name) => "[" + (name ?? "").Replace("]", "]]", StringComparison.Ordinal) + "]";
        /// <summary>Zeichenkette als T-SQL-Literal.</summary>
        public static string Literal(string text) => "N'" + (text ?? "").Replace("'", "''", StringComparison.Ordinal) + "'";

        /// <summary>
        /// state_desc values other than ONLINE, for example RESTORING or OFFLINE, are shown as
        /// NichtOnline without being read.
        /// </summary>
        private static bool IstOnline(string zustand) =>
            string.Equals(zustand, "ONLINE", StringComparison.OrdinalIgnoreCase);

        private static string? Text(SqlDataReader r, int i) =>
            r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// DBNull gives null. A non-numeric value throws.
        /// </summary>
        private static int? Zahl(SqlDataReader r, int i) =>
            r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
    }
}
