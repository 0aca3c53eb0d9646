/*
 * Declares the async contract for purchase orders. Each order is a header (EinkaufBestellung) with
 * a list of position rows. Each order can also hold values (EinkaufFeldWert) for user-defined
 * fields (EinkaufFeld). Headers and positions have their own update, add and delete methods, so a
 * header can be saved without passing its rows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Repository für EK-Bestellungen mit variablen Positionszeilen.
    /// </summary>
    public interface IEinkaufBestellungRepository
    {
        /// <summary>
        /// The status parameter is nullable and defaults to null, so callers may omit the filter.
        /// </summary>
        Task<List<EinkaufBestellung>> GetBestellungenAsync(EinkaufBestellStatus? status = null);
        Task<List<EinkaufBestellung>> GetBestellungenByLieferantAsync(int lieferantId);
        Task<List<EinkaufBestellung>> FindeBestellungenMitNummernAsync(string sendungsnummer, string lieferantBestellNr, string rechnungsNr);

        Task<EinkaufBestellung> GetBestellungByIdAsync(int id);
        Task<List<EinkaufBestellPosition>> GetPositionenAsync(int bestellungId);

        /// <summary>Alle Positionszeilen über alle Bestellungen – für die Auswertungsseite.</summary>
        Task<List<EinkaufBestellPosition>> GetAllePositionenAsync();
        /// <summary>
        /// Takes the header and its position rows together and returns an EinkaufBestellung, so a
        /// new order is created in one call.
        /// </summary>
        Task<EinkaufBestellung> AddBestellungAsync(EinkaufBestellung kopf, List<EinkaufBestellPosition> positionen);
        Task UpdateBestellungAsync(EinkaufBestellung kopf);
        Task UpdatePositionAsync(EinkaufBestellPosition position);
        Task<EinkaufBestellPosition> AddPositionAsync(EinkaufBestellPosition position);
        Task DeletePositionAsync(int id);
        Task DeleteBestellungAsync(int id);

        /// <summary>Laufende Bestell-Nr. je Firma (wie beim Beleg-Nummernkreis).</summary>
        Task<string> GenerateBestellNrAsync();
        Task<List<EinkaufFeld>> GetFelderAsync();
        Task<EinkaufFeld> AddFeldAsync(EinkaufFeld feld);
        Task UpdateFeldAsync(EinkaufFeld feld);
        Task DeleteFeldAsync(int id);
        Task<List<EinkaufFeldWert>> GetFeldWerteAsync(int bestellungId);
        /// <summary>
        /// Saves the field values of one order as a list under its order id, and GetFeldWerteAsync
        /// reads them back by that same id.
        /// </summary>
        Task SaveFeldWerteAsync(int bestellungId, List<EinkaufFeldWert> werte);
        /// <summary>
        /// Looks up purchase rows by product id rather than by order.
        /// </summary>
        Task<List<ProduktEinkaufZeile>> GetEinkaeufeByProduktAsync(int produktId);
    }
}
