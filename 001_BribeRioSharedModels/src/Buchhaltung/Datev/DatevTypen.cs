using BribeRio.SharedModels.Kontierung;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>Ein Eingangsbeleg als Datenbasis des Exports: der Beleg, seine Positionen und seine Kontierungen.</summary>
public sealed record DatevBelegQuelle(
    BelegModel Beleg,
    IReadOnlyList<BelegEntryLine> Positionen,
    IReadOnlyList<LineKontierung> Kontierungen);

/// <summary>Treffer einer Kategorie: Konto und Bezeichnung.</summary>
public sealed record DatevKategorieTreffer(string Konto, string Bezeichnung);
