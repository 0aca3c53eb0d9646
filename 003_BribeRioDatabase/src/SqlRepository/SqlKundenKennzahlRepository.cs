using Microsoft.Data.SqlClient;
using BribeRio.Database.Analyse.Ki;

namespace BribeRio.Database.SqlRepository
{
    // ── SQL-Repository: Kundenkarte-Kennzahlen ──────────────────────────────
    //
    // SQL:
    //   • KundenKennzahlSqlBauer.Baue(anforderung, jetzt) → SQL + Parameter
    //   • Ausführung ausschließlich im Backend per SqlConnection
    //   • firma_id wird genau hier in den Parameter "@firma_id" gesetzt —
    //     unabhängig davon, was der Bauer erzeugt hat
    //
    // C#:
    //   • abgeleitete Kennzahlen — ABC-Klasse aus dem Jahresumsatz,
    //     Aktivität aus dem Jahresumsatz und den Belegdaten jedes Kunden
    //   • Kunden mit SQL-NULL-Umsatz zählen in der Basis mit 0
    //   • eine Kennzahl, die die Datenbank verweigert, sprengt die ganze
    //     Abbildung nicht, sondern landet in der Fehler-Liste unter ihrem
    //     Schlüssel
    //   • die Verbindung kommt aus einer Factory und wird nach der
    //     Auswertung verworfen
    // ────────────────────────────────────────────────────────────────────────
    public sealed class SqlKundenKennzahlRepository : IKundenKennzahlRepository
    {
        private readonly Func<SqlConnection> _connectionFactory;

        public SqlKundenKennzahlRepository(Func<SqlConnection> connectionFactory)
        {
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        }

        public async Task<KundenKennzahlErgebnis> BerechneAsync(
            IReadOnlyList<KundenKennzahlAnforderung> anforderungen, int firmaId, DateTime jetzt,
            CancellationToken ct = default)
        {
            var werte = new Dictionary<string, IReadOnlyDictionary<int, object?>>();
            var fehler = new Dictionary<string, string>();

            // One connection serves all requests in order and is disposed when the call ends.
            await using var con = _connectionFactory();
            await con.OpenAsync(ct);

            // Basiswert-Ladungen werden geteilt, sobald eine Anforderung sie braucht
            // (das Laden geschieht erst bei der ersten Ableitung, nicht vorab)
            Dictionary<int, decimal>? umsatzDiesesJahr = null;
            List<(int KundeId, DateTime Erst, DateTime Letzt, DateTime? ZweiteDocLetzt, int Anzahl)>? aktivitaetsBasis = null;

            foreach (var a in anforderungen)
            {
                try
                {
                    var plan = KundenKennzahlSqlBauer.Baue(a, jetzt);
                    if (plan.AbleitungInCSharp)
                    {
                        if (a.Kennzahl == "abc_klasse")
                        {
                            // The ??= makes each base load run at most once per call, at the first
                            // derivation that needs it. If the load throws, the variable stays
                            // null and the next derived figure tries again.
                            umsatzDiesesJahr ??= await LadeUmsatzDiesesJahr(con, firmaId, jetzt, ct);
                            werte[a.SpaltenKey] = KundenKennzahlAbleitungen.AbcKlassen(umsatzDiesesJahr);
                        }
                        else
                        {
                            // übrige Ableitungen teilen den Jahresumsatz und
                            // die Belegdaten je Kunde
                            umsatzDiesesJahr ??= await LadeUmsatzDiesesJahr(con, firmaId, jetzt, ct);
                            aktivitaetsBasis ??= await LadeAktivitaetsBasis(con, firmaId, ct);
                            werte[a.SpaltenKey] = KundenKennzahlAbleitungen.Aktivitaet(
                                aktivitaetsBasis.Select(x => (x.KundeId, x.Erst, x.Letzt, x.ZweiteDocLetzt, x.Anzahl)).ToList(),
                                umsatzDiesesJahr, jetzt);
                        }
                        // Derived figures skip FuehreAus, because their plan brings no SQL of its
                        // own.
                        continue;
                    }

                    werte[a.SpaltenKey] = await FuehreAus(con, plan, firmaId, ct);
                }
                catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentOutOfRangeException)
                {
                    // — eine nicht berechenbare Kennzahl verwirft die gesamte
                    //   Abbildung nicht, der Platz bleibt leer und die Ursache
                    //   steht unter dem Schlüssel, über den die Kennzahl
                    //   adressiert wird
                    fehler[a.SpaltenKey] = $"Kennzahl '{a.Kennzahl}' konnte nicht berechnet werden: {ex.Message}";
                }
            }

            // Entries in werte and fehler are keyed by SpaltenKey. A later request with the same
            // key overwrites the earlier one.
            return new KundenKennzahlErgebnis { Stand = DateTime.Now, Werte = werte, Fehler = fehler };
        }

        private static async Task<Dictionary<int, object?>> FuehreAus(SqlConnection con, KundenKennzahlSqlPlan plan, int firmaId, CancellationToken ct)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = plan.Sql;
            // The limit is 15 seconds per command. A timeout surfaces as a SqlException and ends
            // up in the error list.
            cmd.CommandTimeout = 15;
            foreach (var (parameter, wert) in plan.Parameter)
            {
                // The plan's own value for "@firma_id" is always replaced by the caller's company,
                // so a plan cannot query another company. A plan without that parameter gets no
                // company filter added here.
                cmd.Parameters.AddWithValue(parameter, parameter == "@firma_id" ? firmaId : wert);
            }

            var map = new Dictionary<int, object?>();
            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var kundeId = r.GetInt32(0);
                // Column 0 must hold the customer id and column 1 the value. If a customer id
                // appears twice, the later row wins.
                var wert = await r.IsDBNullAsync(1, ct) ? (object?)null : r.GetValue(1);
                map[kundeId] = wert;
            }
            return map;
        }

        // Umsatz dieses Jahres: je Kunde die Summe des jahresgefilterten
        // Nettowerts
        private static async Task<Dictionary<int, decimal>> LadeUmsatzDiesesJahr(SqlConnection con, int firmaId, DateTime jetzt, CancellationToken ct)
        {
            var a = new KundenKennzahlAnforderung
            {
                Kennzahl = "umsatz_netto",
                Parameter = new Dictionary<string, string> { ["zeitraum"] = "dieses_jahr" },
                SpaltenKey = "_basis_umsatz_jahr" // interne Hilfsgrösse, nicht gewählt
            };
            var plan = KundenKennzahlSqlBauer.Baue(a, jetzt);
            var map = await FuehreAus(con, plan, firmaId, ct);
            // SQL NULL becomes 0m, so customers without revenue still count in the ABC base.
            return map.ToDictionary(kv => kv.Key, kv => kv.Value is null ? 0m : Convert.ToDecimal(kv.Value));
        }

        // die Basisdaten der Aktivität: je Kunde eine Zeile mit erstem,
        // letztem und zweitletztem Beleg-Datum sowie der Belegzahl
        // (ohne stornierte Belege und Entwürfe)
        private static async Task<List<(int KundeId, DateTime Erst, DateTime Letzt, DateTime? ZweiteDocLetzt, int Anzahl)>> LadeAktivitaetsBasis(
            SqlConnection con, int firmaId, CancellationToken ct)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandTimeout = 15;
            cmd.CommandText = """
                SELECT x.KundeId, MIN(x.Datum), MAX(x.Datum),
                       MAX(CASE WHEN x.rn = 2 THEN x.Datum END), COUNT(*)
                FROM (
                    SELECT d.KundeId, d.Datum,
                           ROW_NUMBER() OVER (PARTITION BY d.KundeId ORDER BY d.Datum DESC, d.ID DESC) AS rn
                    FROM dbo.Dokumente d
                    WHERE d.firma_id = @firma_id AND ISNULL(d.Storniert, 0) = 0
                      AND LTRIM(RTRIM(ISNULL(d.DokumentStatus, N''))) <> N'Entwurf'
                ) x
                GROUP BY x.KundeId
                """;
            cmd.Parameters.AddWithValue("@firma_id", firmaId);
            var liste = new List<(int KundeId, DateTime Erst, DateTime Letzt, DateTime? ZweiteDocLetzt, int Anzahl)>();
            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                liste.Add((
                    r.GetInt32(0), r.GetDateTime(1), r.GetDateTime(2),
                    await r.IsDBNullAsync(3, ct) ? null : r.GetDateTime(3),
                    r.GetInt32(4)));
            }
            return liste;
        }
    }
}
