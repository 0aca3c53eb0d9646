/*
 * Declares the data contract for learned account assignment: a semantic mapping table, active
 * rules, per-partner defaults, learning events, the actual assignment per document line, and
 * per-model information. Every member is asynchronous and accepts a CancellationToken that
 * defaults to none, so any call can be cancelled by the caller.
 */
using BribeRio.SharedModels.Kontierung;

namespace BribeRio.Database;

/// <summary>
/// Repository für semi-intelligente Lern-Kontierung.
/// Eigene Tabellen, voneinander unabhängig — Erweiterung existierender Module.
/// </summary>
public interface IKontierungRepository
{
    // --- Semantik-Mapping (Pflegetabelle) ---
    Task<List<KontierungsSemantikMapping>> GetSemantikMappingsAsync(CancellationToken ct = default);
    Task<KontierungsSemantikMapping> UpsertSemantikMappingAsync(KontierungsSemantikMapping mapping, CancellationToken ct = default);

    // --- Regelwerk (deterministischer Schritt 1) ---
    Task<List<KontierungsRegel>> GetAktiveRegelnAsync(CancellationToken ct = default);
    Task<KontierungsRegel> AddRegelAsync(KontierungsRegel regel, CancellationToken ct = default);
    /// <summary>
    /// AddRegelAsync returns the rule, but this update returns a bare Task, so the caller keeps
    /// working with its own instance.
    /// </summary>
    Task UpdateRegelAsync(KontierungsRegel regel, CancellationToken ct = default);

    // --- Partner-Default (hartes Primärsignal) ---
    Task<PartnerKontierungsDefault?> FindPartnerDefaultAsync(string? partnerNormalized, string? ibanHash, CancellationToken ct = default);
    /// <summary>
    /// The lookup above takes partnerNormalized and ibanHash as nullable and declares a nullable
    /// result, so a miss can come back as null. The upsert returns the stored default.
    /// </summary>
    Task<PartnerKontierungsDefault> UpsertPartnerDefaultAsync(PartnerKontierungsDefault def, CancellationToken ct = default);

    // --- Lern-Ereignisse (Schritt 2 + Lern-Loop) ---
    Task AddLernEintragAsync(BuchungsLernEintrag eintrag, CancellationToken ct = default);
    /// <summary>
    /// Returns only a count of confirmed positions, without loading any entries.
    /// </summary>
    Task<int> GetBestaetigtePositionenCountAsync(CancellationToken ct = default);
    /// <summary>
    /// Searches past learning entries by a required position text hash with an optional partner.
    /// max caps the result at 20 when not passed.
    /// </summary>
    Task<List<BuchungsLernEintrag>> FindHistorieAsync(string? partnerNormalized, string positionTextHash, int max = 20, CancellationToken ct = default);

    // --- Tatsächliche Kontierung je Beleg-Position ---
    Task<List<LineKontierung>> GetLineKontierungenByBelegAsync(int belegId, CancellationToken ct = default);
    Task<LineKontierung> UpsertLineKontierungAsync(LineKontierung line, CancellationToken ct = default);
    /// <summary>
    /// Removes one line by id. The sync method below works on all lines of one belegId at once.
    /// </summary>
    Task DeleteLineKontierungAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Gleicht die Kontierungszeilen eines Belegs mit den übergebenen Zeilen ab.
    /// </summary>
    Task SyncLineKontierungenByBelegAsync(int belegId, IReadOnlyList<LineKontierung> rows, CancellationToken ct = default);

    // --- Modell-Informationen je ModelCode ---
    Task<List<KontierungsModelInfo>> GetModelInfosAsync(CancellationToken ct = default);
    Task<KontierungsModelInfo> UpsertModelInfoAsync(KontierungsModelInfo info, CancellationToken ct = default);
}
