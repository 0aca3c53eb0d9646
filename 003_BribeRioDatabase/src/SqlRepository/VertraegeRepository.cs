/*
 * Declares the storage contract for Vertrag records and their assignments to Belege, covering
 * loading, creating, changing, automation settings, deleting and linking, with two result enums
 * that report outcomes as values instead of exceptions.
 */
using System.Text.Json;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels;

namespace BribeRio.Database.SqlRepository;

/// <summary>Ergebnis des Speicherns einer Zuordnung.</summary>
public enum ZuordnungAnlage
{
    Zugeordnet,
    SchonZugeordnet
}

/// <summary>Ergebnis des Versuchs, einen Vertrag zu ändern.</summary>
public enum VertragAenderung
{
    Gespeichert,
    /// <summary>
    /// Veraltet is the non-saving outcome shared by AendernAsync and AutomatikSetzenAsync, so
    /// callers must check the returned value instead of assuming the change was stored.
    /// </summary>
    Veraltet
}

public interface IVertraegeRepository
{
    Task<VertraegeStand> LadenAsync(CancellationToken ct = default);

    Task<int> AnlegenAsync(Vertrag vertrag, CancellationToken ct = default);

    Task<VertragAenderung> AendernAsync(Vertrag vertrag, CancellationToken ct = default);

    Task<VertragAenderung> AutomatikSetzenAsync(Vertrag vertrag, DateTime? ab, CancellationToken ct = default);

    Task<bool> LoeschenAsync(int vertragId, CancellationToken ct = default);

    Task<ZuordnungAnlage> ZuordnenAsync(VertragBelegZuordnung zuordnung, CancellationToken ct = default);
    Task<bool> ZuordnungAufhebenAsync(int zuordnungId, CancellationToken ct = default);
}
