namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Auftrag, die Differenzen einer Inventur zu buchen: Firma, Inventur, Lagerort, die Korrekturen,
/// wer bucht und wann.
/// </summary>
public sealed record InventurBuchungsAuftrag(
    int FirmaId,
    int InventurId,
    string InventurNummer,
    int LagerortId,
    IReadOnlyList<InventurKorrektur> Korrekturen,
    Guid BenutzerId,
    string BenutzerName,
    DateTime ZeitpunktUtc);

/// <summary>Eine gebuchte Korrektur mit Bestand vorher und nachher und der Id ihrer Lagerbewegung.</summary>
public sealed record InventurGebuchteZeile(
    int PositionId,
    int ProduktId,
    int LagerortId,
    int BestandVorher,
    int BestandNachher,
    int Delta,
    int BewegungId);

/// <summary>
/// Ergebnis der Inventurbuchung. <see cref="WarAtomar"/>: alles oder nichts wurde gebucht, ein Fehler
/// ließ also keine Teilbuchung zurück.
/// </summary>
public sealed class InventurBuchungsErgebnis
{
    public bool Erfolgreich { get; init; }
    public string? Fehler { get; init; }
    public IReadOnlyList<InventurGebuchteZeile> Gebucht { get; init; } = Array.Empty<InventurGebuchteZeile>();
    public bool WarAtomar { get; init; }
    /// <summary>Die Buchung hat auch den Inventurkopf in derselben Transaktion abgeschlossen.</summary>
    public bool KopfAtomarAbgeschlossen { get; init; }
    /// <summary>Einkaufspreise wurden übergeben, konnten aber nicht gespeichert werden.</summary>
    public bool BewertungNichtGespeichert { get; init; }

    public static InventurBuchungsErgebnis Ok(IReadOnlyList<InventurGebuchteZeile> gebucht, bool warAtomar,
        bool bewertungNichtGespeichert = false) => new()
    {
        Erfolgreich = true,
        Gebucht = gebucht,
        WarAtomar = warAtomar,
        BewertungNichtGespeichert = bewertungNichtGespeichert,
    };

    public static InventurBuchungsErgebnis Fehlgeschlagen(string fehler, IReadOnlyList<InventurGebuchteZeile>? gebucht = null,
        bool warAtomar = false) => new()
    {
        Fehler = fehler,
        Gebucht = gebucht ?? Array.Empty<InventurGebuchteZeile>(),
        WarAtomar = warAtomar,
    };
}
