using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Realisiert <see cref="IZahlungsledgerSchreiber"/> produktiv gegen die lokale SQL-Instanz: spiegelt einen gerade
/// gespeicherten Altzahlungssaetz im selben Arbeitsschritt in <c>zahlungsvorgaenge</c>.
/// </summary>
/// <remarks>
///   Handshake: dieser Schreiber ist fuer <c>IZahlungseingangRepository.addAsync</c> /
///   <c>updateAsync</c> der Service von <c>ZahlungsledgerSchreiber</c>; die Altzahlung wird zuerst persistiert und
///   anschliessend gespiegelt. Die Lost-Update-Konsequenz (kein expliziter Fehlpfad im Altpfad) ist ausdruecklich
///   bestaetigt. Eigener Verbindungsaufbau analog zum Datenfluss-Schreiber
///   (<see cref="SqlDatenflussKontextBeobachter"/>); Produktion ist SQL Server, sqlite ist nicht im Aufbau.
/// </remarks>
public sealed class SqlZahlungsledgerSchreiber : IZahlungsledgerSchreiber
{
    private const string TblVorgang = "zahlungsvorgaenge";
    private const string TblZuordnung = "zahlungszuordnungen";
    private const string TblProtokoll = "zahlungsledger_spiegelfehler";

    private const byte AktionAnlage = 1;
    private const byte AktionAenderung = 2;
    private const byte AktionLoeschung = 3;

    private readonly Func<SqlConnection> _connectionFactory;
    private readonly Func<int> _firmaIdProvider;

    /// <param name="connectionFactory">Quelle neuer SQL-Verbindungen; jede gelieferte Verbindung wird hier geoeffnet
    /// und nach Gebrauch wieder freigegeben.</param>
    /// <param name="firmaIdProvider">Quelle der aktiven Firma.</param>
    public SqlZahlungsledgerSchreiber(Func<SqlConnection> connectionFactory, Func<int> firmaIdProvider)
    {
        // Both sources are called on every action, so the company is read anew for each call
        // rather than fixed at construction.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        _firmaIdProvider = firmaIdProvider ?? throw new ArgumentNullException(nameof(firmaIdProvider));
    }

    /// <inheritdoc />
    public Task SpiegleAnlageAsync(ZahlungseingangModel alt, CancellationToken ct = default)
        => FuehreAus(alt?.Id ?? 0, AktionAnlage, async (con, tx) =>
        {
            // Any earlier active Vorgang for this Altzahlung is cancelled before the new row is
            // written. A retried or repeated Anlage therefore never leaves two non-cancelled
            // Vorgaenge for the same alt_zahlung_id.
            await StorniereAsync(con, tx, alt!.Id, ct);
            await SchreibeAsync(con, tx, alt, ct);
        }, ct);

    /// <inheritdoc />
    public Task SpiegleAenderungAsync(ZahlungseingangModel alt, CancellationToken ct = default)
        => FuehreAus(alt?.Id ?? 0, AktionAenderung, async (con, tx) =>
        {
            // An Aenderung is mirrored as cancel-plus-new-row, not as an update in place. The old
            // Vorgang stays in the table with status storniert.
            await StorniereAsync(con, tx, alt!.Id, ct);
            await SchreibeAsync(con, tx, alt, ct);
        }, ct);

    /// <inheritdoc />
    public Task SpiegleLoeschungAsync(int altZahlungId, CancellationToken ct = default)
        => FuehreAus(altZahlungId, AktionLoeschung, (con, tx)
            => StorniereAsync(con, tx, altZahlungId, ct), ct);

    /// <summary>
    /// Spiegelt eine Mutation in der Transaktion des Aufrufers. Ein Fehler wird nicht protokolliert,
    /// sondern geht an den Aufrufer, dessen Transaktion damit scheitert.
    /// </summary>
    internal async Task SpiegleInTransaktionAsync(ZahlungsMutation mutation, SqlConnection con, SqlTransaction tx)
    {
        var altZahlungId = mutation.Zahlung?.Id ?? 0;
        if (altZahlungId <= 0) return;
        await StorniereAsync(con, tx, altZahlungId, default);
        if (mutation.Art != ZahlungsAenderung.Loeschung)
            await SchreibeAsync(con, tx, mutation.Zahlung!, default);
    }

    /// <summary>
    /// Fuehrt die Spiegelung eines Altzahlungssatzes in einer eigenen Transaktion und protokolliert ein Scheitern,
    /// ohne es ins Altprogramm durchzureichen (Soll-Regel 2). Protokolliert wird in der Tabelle
    /// <see cref="TblProtokoll"/> mit der jeweiligen Aktion.
    /// </summary>
    private async Task FuehreAus(int altZahlungId, byte aktion,
        Func<SqlConnection, SqlTransaction, Task> arbeit, CancellationToken ct)
    {
        // A null model or an Id of 0 or below ends here. It writes no Vorgang and no Spiegelfehler
        // entry, so nothing is left for NachlaufAsync to pick up.
        if (altZahlungId <= 0) return;
        try
        {
            using var con = _connectionFactory();
            await con.OpenAsync(ct);
            // If the ledger table is missing, the call ends silently without a Spiegelfehler
            // entry. Older schemas simply skip mirroring.
            if (!await TabelleVorhandenAsync(con, TblVorgang, ct)) return;

            using var tx = con.BeginTransaction();
            try
            {
                // Cancelling and writing share one transaction, so a failed insert also undoes the
                // cancellation.
                await arbeit(con, tx);
                tx.Commit();
                // The log entry is closed only after the commit. If closing fails, the entry stays
                // open and the next Nachlauf repeats a mirror that already succeeded.
                // Cancel-plus-write keeps that repeat at one active Vorgang.
                await ProtokollErledigenAsync(altZahlungId, ct);
            }
            catch
            {
                // A failing rollback must not replace the original exception. The rethrow below
                // carries the real cause into the outer catch, which logs its message.
                try { tx.Rollback(); } catch { /* Rollback best-effort */ }
                throw;
            }
        }
        catch (Exception ex)
        {
            // Soll-Regel 2: Spiegelfehler nie ins Altpfad-Ergebnis durchreichen; er wird protokolliert, der
            // Abgleichschritt arbeitet ihn durch.
            await ProtokolliereAsync(altZahlungId, aktion, ex.Message, ct);
        }
    }

    /// <summary>Legt die Vorgangszeile sowie ihre <c>zahlungszuordnungen</c>-Zeile an (archiviertes
    /// Feld <c>Typ</c> auf <c>dbo.zahlungszuordnungen.typ</c> mit der gleichen Regel 'NULL -> 1, sonst Wert').</summary>
    private async Task SchreibeAsync(SqlConnection con, SqlTransaction tx,
        ZahlungseingangModel alt, CancellationToken ct)
    {
        // A record the plan rejects throws here, so it ends up as a Spiegelfehler entry carrying
        // plan.Grund as its text instead of being skipped silently.
        var plan = ZahlungsledgerSpiegelPlan.Aus(alt);
        if (!plan.IstSpiegelbar)
            throw new InvalidOperationException(plan.Grund);

        int vorgangId;
        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.[zahlungsvorgaenge]
    (firma_id, user_id, buchungsdatum, wertstellungsdatum, betrag, waehrung,
     richtung, verwendungszweck, quelle, status, datums_guete, alt_zahlung_id, erstellt_am)
OUTPUT INSERTED.id
VALUES
    (@firma_id, @user_id, @buchung, @wertstellung, @betrag, N'EUR',
     @richtung, @zweck, @quelle, @status, @guete, @alt_id, SYSUTCDATETIME());";

            cmd.Parameters.AddWithValue("@firma_id", plan.FirmaId);
            cmd.Parameters.AddWithValue("@user_id", (object?)plan.UserId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@buchung", (object?)plan.Buchungsdatum ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@wertstellung", (object?)plan.Wertstellungsdatum ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@betrag", plan.Betrag);
            cmd.Parameters.AddWithValue("@richtung", (int)plan.Richtung);
            cmd.Parameters.AddWithValue("@zweck", (object?)plan.Verwendungszweck ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@quelle", (int)plan.Quelle);
            cmd.Parameters.AddWithValue("@status", (int)plan.Status);
            cmd.Parameters.AddWithValue("@guete", (int)plan.DatumsGuete);
            cmd.Parameters.AddWithValue("@alt_id", plan.AltZahlungId);

            // Convert.ToInt32 turns a null scalar into 0, which the following check reports as an
            // error.
            vorgangId = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        }
        if (vorgangId <= 0)
            throw new InvalidOperationException($"Der Vorgang zu Altzahlung {plan.AltZahlungId} lieferte keine Id zurueck.");

        using (var cmd = con.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.[zahlungszuordnungen]
    (firma_id, zahlungsvorgang_id, dokument_id, beleg_id, betrag, typ)
VALUES
    (@firma_id, @vorgang_id, @dokument_id, @beleg_id, @betrag, @typ);";

            // The mapping row takes the same FirmaId and Betrag as its Vorgang. The whole amount
            // is assigned to a single document or receipt.
            cmd.Parameters.AddWithValue("@firma_id", plan.FirmaId);
            cmd.Parameters.AddWithValue("@vorgang_id", vorgangId);
            cmd.Parameters.AddWithValue("@dokument_id", (object?)plan.DokumentId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@beleg_id", (object?)plan.BelegId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@betrag", plan.Betrag);
            cmd.Parameters.AddWithValue("@typ", (int)plan.Typ);

            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>Storno per Status: aendert nur <c>status</c> auf <c>storniert</c>, keine physische
    /// Loeschung; bereits stornierte Vorgaenge werden nicht erneut beruehrt.</summary>
    private async Task StorniereAsync(SqlConnection con, SqlTransaction tx, int altZahlungId, CancellationToken ct)
    {
        using var cmd = con.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
UPDATE dbo.[zahlungsvorgaenge]
   SET status = @storniert
 WHERE firma_id = @firma_id
   AND alt_zahlung_id = @alt_id
   AND status <> @storniert;";

        cmd.Parameters.AddWithValue("@storniert", (int)PaymentTransactionStatus.Storniert);
        // The company comes from the provider, not from the plan. Cancelling affects only
        // Vorgaenge of the currently active company.
        cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
        cmd.Parameters.AddWithValue("@alt_id", altZahlungId);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Traegt einen Spiegelfehler ein; erhoeht bei einem bereits offenen Eintrag desselben Altdatensatzes
    /// nur den Versuchswert (Spiegelfehler-Tabelle).</summary>
    private async Task ProtokolliereAsync(int altZahlungId, byte aktion, string? fehler, CancellationToken ct)
    {
        try
        {
            using var con = _connectionFactory();
            await con.OpenAsync(ct);
            if (!await TabelleVorhandenAsync(con, TblProtokoll, ct)) return;

            using var cmd = con.CreateCommand();
            // The open-entry check filters by alt_zahlung_id only, not by company. While an entry
            // is open, it keeps its first aktion and firma_id; later failures only raise versuche
            // and replace the text and time.
            cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.[zahlungsledger_spiegelfehler]
            WHERE alt_zahlung_id = @alt_id AND erledigt_am IS NULL)
    UPDATE dbo.[zahlungsledger_spiegelfehler]
       SET versuche = versuche + 1, fehlertext = @fehler, aufgetreten_am = SYSUTCDATETIME()
     WHERE alt_zahlung_id = @alt_id AND erledigt_am IS NULL;
ELSE
    INSERT INTO dbo.[zahlungsledger_spiegelfehler] (firma_id, alt_zahlung_id, aktion, fehlertext)
    VALUES (@firma_id, @alt_id, @aktion, @fehler);";

            // The company is stored only when a new entry is inserted.
            cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
            cmd.Parameters.AddWithValue("@alt_id", altZahlungId);
            cmd.Parameters.AddWithValue("@aktion", aktion);
            cmd.Parameters.AddWithValue("@fehler", (object?)fehler ?? DBNull.Value);

            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch
        {
            // Ein Protokollfehler darf den bereits entschiedenen Altpfad nicht erreichen (Soll-Regel 2).
        }
    }

    /// <summary>Schliesst einen offenen Spiegelfehler, sobald sich eine Aktion desselben Altdatensatzes nachweislich
    /// vollendet hat.</summary>
    private async Task ProtokollErledigenAsync(int altZahlungId, CancellationToken ct)
    {
        try
        {
            using var con = _connectionFactory();
            await con.OpenAsync(ct);
            if (!await TabelleVorhandenAsync(con, TblProtokoll, ct)) return;

            using var cmd = con.CreateCommand();
            // Like the check above, this closes open entries for the Altzahlung regardless of
            // company.
            cmd.CommandText = @"
UPDATE dbo.[zahlungsledger_spiegelfehler]
   SET erledigt_am = SYSUTCDATETIME()
 WHERE alt_zahlung_id = @alt_id AND erledigt_am IS NULL;";
            cmd.Parameters.AddWithValue("@alt_id", altZahlungId);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch
        {
            // Ein Protokollfehler darf den bereits entschiedenen Altpfad nicht erreichen (Soll-Regel 2).
        }
    }

    /// <summary>
    /// Arbeitet offene Spiegelfehler der aktiven Firma nach: wiederholt einen
    /// gescheiterten Anlage- oder Aenderungs-Spiegel mit dem aktuellen Altdatensatz oder holt einen Storno nach.
    /// Gibt die Anzahl bearbeiteter Eintraege zurueck.
    /// </summary>
    /// <remarks>
    ///   <para>
    ///   Aktion 1 und 2 tragen immer das <em>Ist</em> des Altdatensatzes (Zeilenstand), nie den Aenderungs-Vorher-Stand.
    ///   </para>
    ///   <para>Kann ein Altdatensatz nicht gelesen werden, bleibt sein Eintrag offen.</para>
    /// </remarks>
    public async Task<int> NachlaufAsync(CancellationToken ct = default)
    {
        // All open entries are read and the connection closed before any retry. Each retry opens
        // its own connections and writes to this same table.
        var offen = new System.Collections.Generic.List<(int AltZahlungId, byte Aktion)>();
        try
        {
            using (var con = _connectionFactory())
            {
                await con.OpenAsync(ct);
                if (!await TabelleVorhandenAsync(con, TblProtokoll, ct)) return 0;

                using var cmd = con.CreateCommand();
                cmd.CommandText = @"
SELECT alt_zahlung_id, aktion FROM dbo.[zahlungsledger_spiegelfehler]
 WHERE firma_id = @firma_id AND erledigt_am IS NULL
 ORDER BY aufgetreten_am;";
                cmd.Parameters.AddWithValue("@firma_id", _firmaIdProvider());
                using var leser = await cmd.ExecuteReaderAsync(ct);
                while (await leser.ReadAsync(ct))
                    offen.Add((leser.GetInt32(0), leser.GetByte(1)));
            }
        }
        catch
        {
            // If the log cannot be read, the method reports 0 processed entries instead of
            // throwing.
            return 0;
        }

        var erledigt = 0;
        foreach (var (altId, aktion) in offen)
        {
            // A cancellation needs no current record, so it is repeated directly.
            if (aktion == AktionLoeschung)
            {
                await SpiegleLoeschungAsync(altId, ct);
                // The count covers attempts, not successes. FuehreAus swallows a renewed failure
                // and only raises versuche on the still-open entry.
                erledigt++;
                continue;
            }
            var (alt, ladeFehler) = await LadeAltzahlungAsync(altId, ct);
            // If the read fails, the entry stays open and is not counted, so the next run tries
            // again.
            if (ladeFehler)
                continue;
            // A null record without a read error means the row no longer exists.
            if (alt is null)
            {
                // Zeile ist nicht mehr vorhanden; es bleibt nur der Storno des Vorgangs.
                await SpiegleLoeschungAsync(altId, ct);
                erledigt++;
                continue;
            }
            // Any aktion other than 1 is treated as an Aenderung here. Both paths cancel and
            // rewrite, so they differ only in the aktion logged on a new failure.
            if (aktion == AktionAnlage) await SpiegleAnlageAsync(alt, ct);
            else await SpiegleAenderungAsync(alt, ct);
            erledigt++;
        }
        return erledigt;
    }

    private async Task<(ZahlungseingangModel? Alt, bool LadeFehler)> LadeAltzahlungAsync(int altId, CancellationToken ct)
    {
        try
        {
            using var con = _connectionFactory();
            await con.OpenAsync(ct);
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"
SELECT id, firma_id, userId, eingangbuch_id, dokument_id, zahlungsdatum, betrag, zahlungsart
  FROM dbo.[eingangbuch_Zahlungseingaenge] WHERE id = @id;";
            cmd.Parameters.AddWithValue("@id", altId);
            using var leser = await cmd.ExecuteReaderAsync(ct);
            // A missing row returns (null, false), which the caller treats as a deletion. Only an
            // exception yields the error flag.
            if (!await leser.ReadAsync(ct)) return (null, false);
            // NULL columns become defaults (Guid.Empty, 0, default date, 0m). Whether such a
            // record can be mirrored is decided by ZahlungsledgerSpiegelPlan.Aus.
            var alt = new ZahlungseingangModel
            {
                Id = leser.GetInt32(0), FirmaId = leser.GetInt32(1),
                UserId = leser.IsDBNull(2) ? Guid.Empty : leser.GetGuid(2),
                EingangbuchId = leser.IsDBNull(3) ? 0 : leser.GetInt32(3),
                DokumentId = leser.IsDBNull(4) ? 0 : leser.GetInt32(4),
                Zahlungsdatum = leser.IsDBNull(5) ? default : leser.GetDateTime(5),
                Betrag = leser.IsDBNull(6) ? 0m : leser.GetDecimal(6),
                Zahlungsart = leser.IsDBNull(7) ? null : leser.GetString(7),
            };
            return (alt, false);
        }
        catch
        {
            return (null, true);
        }
    }

    /// <summary>Prueft, ob eine Spiegel-Tabelle im aktiven Schema vorhanden ist (Abwaertskompatibilitaet der
    /// Schemafortschreibung, analog zum Datenfluss-Beobachter).</summary>
    private static async Task<bool> TabelleVorhandenAsync(SqlConnection con, string name, CancellationToken ct)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@n) IS NULL THEN 0 ELSE 1 END;";
        // OBJECT_ID needs the schema-qualified name, for example "dbo.zahlungsvorgaenge".
        cmd.Parameters.AddWithValue("@n", "dbo." + name);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
    }
}
