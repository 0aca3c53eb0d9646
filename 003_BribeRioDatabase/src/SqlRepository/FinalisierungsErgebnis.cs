/*
 * Pairs a result kind with an optional document id, null unless given.
 */
namespace BribeRio.Database.SqlRepository;

public sealed record FinalisierungsErgebnis(
    FinalisierungsErgebnisArt Art,
    int? KorrekturDokumentId = null);
