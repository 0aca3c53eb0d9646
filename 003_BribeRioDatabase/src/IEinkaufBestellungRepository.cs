using BribeRio.SharedModels;
using BribeRio.SharedModels.Einkauf;

namespace BribeRio.Database;

/// <summary>
/// SpeichereVorgangAsync and SetzeOhneLagerbuchungAsync have default bodies that throw inside the
/// call. An implementation without them therefore fails at the call itself, before any await.
/// </summary>
public interface IEinkaufBestellungRepository
{
    Task<List<EinkaufBestellung>> GetBestellungenAsync(EinkaufBestellStatus? status = null);
    Task<List<EinkaufBestellung>> GetBestellungenByLieferantAsync(int lieferantId);
    Task<List<EinkaufBestellung>> FindeBestellungenMitNummernAsync(string sendungsnummer, string lieferantBestellNr, string rechnungsNr);
    /// <summary>
    /// The result is declared nullable, so callers must handle null.
    /// </summary>
    Task<EinkaufBestellung?> GetBestellungByIdAsync(int id);
    Task<List<EinkaufBestellPosition>> GetPositionenAsync(int bestellungId);
    /// <summary>Alle Positionen aller Bestellungen der Firma in einem Aufruf.</summary>
    Task<List<EinkaufBestellPosition>> GetAllePositionenAsync();
    /// <summary>
    /// Takes the header and its positions together. SpeichereVorgangAsync also covers updates and
    /// checks an expected version.
    /// </summary>
    Task<EinkaufBestellung> AddBestellungAsync(EinkaufBestellung kopf, List<EinkaufBestellPosition> positionen);

    /// <summary>
    /// Kopf und Positionen eines Einkaufsvorgangs in einem Schritt speichern.
    /// </summary>
    /// <param name="kopf">Kopfsatz des Einkaufsvorgangs; bei vorhandener <c>Id</c> Aktualisierung,
    /// sonst Neuanlage.</param>
    /// <param name="positionen">Positionen des Vorgangs.</param>
    /// <param name="erwarteteVersion">Erwartete Ursprungsversion fuer Aktualisierungen; <c>null</c>
    /// bei Neuanlagen.</param>
    /// <returns>Ergebnis des gespeicherten Vorgangs.</returns>
    Task<EinkaufVorgangGespeichert> SpeichereVorgangAsync(
        EinkaufBestellung kopf,
        IReadOnlyList<EinkaufBestellPosition> positionen,
        int? erwarteteVersion)
        => throw new NotSupportedException("Dieser Datenzugang speichert keine Einkaufsvorgänge in einem Schritt.");
    /// <summary>
    /// Takes no expected version, so unlike SpeichereVorgangAsync it offers no check against a
    /// concurrent change.
    /// </summary>
    Task UpdateBestellungAsync(EinkaufBestellung kopf);
    Task UpdatePositionAsync(EinkaufBestellPosition position);
    Task<EinkaufBestellPosition> AddPositionAsync(EinkaufBestellPosition position);
    Task DeletePositionAsync(int id);
    Task DeleteBestellungAsync(int id);

    Task<string> GenerateBestellNrAsync();
    Task<List<EinkaufFeld>> GetFelderAsync();
    Task<EinkaufFeld> AddFeldAsync(EinkaufFeld feld);
    Task UpdateFeldAsync(EinkaufFeld feld);
    Task DeleteFeldAsync(int id);
    Task<List<EinkaufFeldWert>> GetFeldWerteAsync(int bestellungId);
    /// <summary>
    /// Receives the complete value list of one order in a single call.
    /// </summary>
    Task SaveFeldWerteAsync(int bestellungId, List<EinkaufFeldWert> werte);
    Task<List<ProduktEinkaufZeile>> GetEinkaeufeByProduktAsync(int produktId);

    /// <summary>
    /// Setzt oder entfernt „Nicht ins Lager" einer Bestellung.
    /// </summary>
    Task SetzeOhneLagerbuchungAsync(int bestellungId, bool gesetzt, string von)
        => throw new NotSupportedException("Dieser Datenzugang kennt „Nicht ins Lager“ nicht.");
}
