using System.Data;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;
using BribeRio.SharedModels.Lager.Inventur;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// SQL-Datenzugriff für das Modul Lager.
/// </summary>
public sealed partial class SqlLagerRepository : ILagerRepository
{

    /// <summary>
    /// Inventur-Endbestand in einer einzigen DB-Transaktion buchen.
    /// Pro Zeile: passt der gemerkte Soll-Bestand noch?
    ///   ja → Bestand korrigieren + Bewegung (Typ 3) + Position als gebucht markieren,
    ///   nein → die Transaktion wird verworfen, die Inventur bleibt offen.
    /// Alle Bewegungen erhalten die Inventur-id und die Positions-id
    /// als Verknüpfung.
    /// </summary>
    public async Task<InventurBuchungsErgebnis> InventurBuchungDurchfuehrenAsync(InventurBuchungsAuftrag auftrag)
    {
        if (auftrag == null)
            throw new ArgumentNullException(nameof(auftrag));

        var ctx = GetCtx();
        // A FirmaId of zero or below falls back to the session's company; any other company is
        // refused before a connection is opened.
        var firmaId = auftrag.FirmaId > 0 ? auftrag.FirmaId : ctx.firma_id;
        if (firmaId != ctx.firma_id)
            return InventurBuchungsErgebnis.Fehlgeschlagen("Die Inventur gehört zu einer anderen Firma.", null, true);

        // Filled only as lines succeed; it is returned only after commit.
        var gebuchte = new List<InventurGebuchteZeile>();

        // Eine Uhr für die gesamte Buchung: jede Bewegung trägt denselben
        // Zeitstempel wie die gebuchte Position.
        var buchung = auftrag.ZeitpunktUtc == default ? DateTime.UtcNow : auftrag.ZeitpunktUtc;

        // Connection and transaction are disposed on every exit path, including the early returns
        // inside the loop.
        await using var conn = _connectionFactory();
        await conn.OpenAsync();
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);

        try
        {
            // EK-Netto-Spalte ist während der Transaktion stabil – einmal prüfen.
            var hatEkNettoSpalte =
                await HatSpalteAsync(conn, tx, TblInventurPos, "ek_netto_gebucht");

            // EK-Netto wurde mitgegeben, kann aber mangels Spalte nicht gespeichert werden.
            var ekNettoVerworfen = !hatEkNettoSpalte && auftrag.Korrekturen.Any(k => k.EkNetto.HasValue);

            // An empty list still opens and commits a transaction and returns Ok with no booked
            // lines.
            foreach (var kor in auftrag.Korrekturen)
            {
                // Bestandszeile sicherstellen, bevor sie gesperrt gelesen wird.
                await EnsureBestandRowExistsAsync(conn, tx, firmaId,
                    kor.ProduktId, kor.LagerortId, buchung);

                // The row lock is held until commit or rollback, so no other booking can change
                // this stock between the Soll check and the update below.
                var alt = (int)await GetBestandMengeMitSperreAsync(conn, tx, firmaId, kor.ProduktId, kor.LagerortId);

                // Optimistischer Konflikt: der Soll-Bestand ist nicht mehr gültig.
                if (alt != kor.SollMenge)
                {
                    // Rolling back here discards every line already booked in this run, so the
                    // count stays open as a whole rather than half-booked.
                    await tx.RollbackAsync();
                    return InventurBuchungsErgebnis.Fehlgeschlagen(
                        InventurBuchungsMeldungen.BestandHatSichGeaendert(kor.ProduktId, kor.SollMenge, alt),
                        null, true);
                }

                // Example: Soll 10 with Differenz −4 gives 10 + (−4) = 6; Differenz −12 would give
                // −2 and is refused.
                var neu = alt + kor.Differenz;
                if (neu < 0)
                {
                    await tx.RollbackAsync();
                    return InventurBuchungsErgebnis.Fehlgeschlagen(
                        $"Die Buchung von Produkt #{kor.ProduktId} würde den Bestand negativ machen " +
                        $"({alt} {(kor.Differenz >= 0 ? "+" : "−")} {Math.Abs(kor.Differenz)}).",
                        null, true);
                }

                // Bestand korrigieren (Zeile existiert – eben sichergestellt).
                await UpdateBestandDeltaAsync(conn, tx, firmaId, kor.ProduktId, kor.LagerortId,
                    kor.Differenz, buchung);

                // Bewegung (Typ 3 = Korrektur).
                var bewegung = new Lagerbewegung
                {
                    FirmaId = firmaId,
                    ProduktId = kor.ProduktId,
                    LagerOrtVonId = kor.Differenz < 0 ? kor.LagerortId : null,
                    LagerOrtNachId = kor.Differenz > 0 ? kor.LagerortId : null,
                    MengeDelta = kor.Differenz,
                    BewegungTyp = 3, // Korrektur
                    Datum = buchung,
                    Referenz = auftrag.InventurNummer,
                    Notiz = kor.BewegungsNotiz(auftrag.InventurNummer),
                    UserId = auftrag.BenutzerId == Guid.Empty ? ctx.UserId : auftrag.BenutzerId,
                    BestandVorher = alt,
                    BestandNachher = neu,

                    InventurId = auftrag.InventurId,
                    InventurPositionId = kor.PositionId
                };

                // The movement id is kept so each booked line in the result can be traced to its
                // correction movement.
                var bewegungId = await InsertBewegungMitIdAsync(conn, tx, bewegung);

                // Position als gebucht markieren. Der EK wird in dieselbe Zeile
                // geschrieben, sofern die Spalte vorhanden ist, damit alte Inventuren
                // den EK behalten, der beim Buchen tatsächlich galt.
                await MarkierePositionGebuchtAsync(conn, tx, firmaId, kor.PositionId,
                    kor.IstMenge, kor.Differenz, buchung, hatEkNettoSpalte ? kor.EkNetto : null);

                gebuchte.Add(new InventurGebuchteZeile(
                    kor.PositionId, kor.ProduktId, kor.LagerortId,
                    alt, neu, kor.Differenz, bewegungId));
            }

            await tx.CommitAsync();
            // The caller is told when EK values were passed but dropped because the column is
            // absent.
            return InventurBuchungsErgebnis.Ok(gebuchte, true, ekNettoVerworfen);
        }
        catch (Exception ex)
        {
            // The transaction may already be rolled back by an early return path or broken by the
            // failure itself, so a second rollback error is swallowed and the original message is
            // reported.
            try { await tx.RollbackAsync(); } catch { /* best effort */ }
            return InventurBuchungsErgebnis.Fehlgeschlagen(ex.Message, null, true);
        }
    }
}
