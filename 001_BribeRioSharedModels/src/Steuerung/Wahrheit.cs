/*
 * Positional records for a mail attachment request and its result, a list of files, each carrying
 * a path, name, Sha256 string, byte count and an error text.
 */
namespace BribeRio.SharedModels.Steuerung;

public sealed record EingangMailanhangAuftrag(
    int Kennung,
    int Mail,
    string Anhang,
    string Datei
);

public sealed record EingangMailanhangDatei(
    int Kennung,
    string Pfad,
    string Name,
    string Sha256,
    long Bytes,
    string Fehler
);

public sealed record EingangMailanhangErgebnis(
    IReadOnlyList<EingangMailanhangDatei> Dateien
);
