// Unveränderlicher Snapshot einer Position. Bewusst value-basiert (record):
// zwei Snapshots mit gleichen Werten gelten als gleich.
namespace BribeRio.SharedModels.Arbeitsberichte;

/// <summary>
/// Menge is a decimal, so equality compares it numerically: 1.0 and 1.00 make equal snapshots.
/// </summary>
public sealed record ArbeitsberichtPositionSnapshot(
    int FirmaId,
    int PositionsNr,
    int? ProduktId,
    string ArtikelNr,
    string Benennung,
    decimal Menge,
    string Einheit,
    string Hauptlager,
    string Hauptlagerplatz,
    string Anlage,
    string Charge,
    string Tracking,
    string UrspruenglicherArtikel)
{
    /// <summary>
    /// Being internal, it can only be called from this assembly.
    /// </summary>
    internal static ArbeitsberichtPositionSnapshot AusPosition(ArbeitsberichtPosition position)
    {
        // A null position throws before any field is read.
        ArgumentNullException.ThrowIfNull(position);
        // The arguments must follow the positional order, because several are strings and a
        // swapped pair would still compile.
        return new ArbeitsberichtPositionSnapshot(
            position.FirmaId,
            position.PositionsNr,
            position.ProduktId,
            position.ArtikelNr,
            position.Benennung,
            position.Menge,
            position.Einheit,
            position.Hauptlager,
            position.Hauptlagerplatz,
            position.Anlage,
            position.Charge,
            position.Tracking,
            position.UrspruenglicherArtikel);
    }
}
