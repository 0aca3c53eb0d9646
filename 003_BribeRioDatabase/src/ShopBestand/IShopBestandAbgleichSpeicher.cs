/*
 * Declares the storage for a shop stock comparison: it reads the firm, articles, stock rows and
 * webshop journal lines, and it stores the mode, per-round status and per-article states. The
 * schatten flag splits the stored states into two separate sets.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BribeRio.Database.ShopBestand
{
    public interface IShopBestandAbgleichSpeicher
    {
        Task<ShopBestandFirma> FirmaAsync();
        Task SetzeModusAsync(ShopBestandModus modus, string von);
        /// <summary>
        /// Every value except schatten is nullable, so a round can be stored without a journal
        /// limit, timestamps or message.
        /// </summary>
        Task SpeichereRundeAsync(bool schatten, long? journalGrenze, DateTime? letzteRundeUtc, DateTime? letzterFehlerUtc, string meldung);
        /// <summary>
        /// Returns article states keyed by int for the set chosen by schatten.
        /// </summary>
        Task<Dictionary<int, ShopBestandArtikelStand>> StaendeAsync(bool schatten);
        Task SpeichereStandAsync(bool schatten, ShopBestandArtikelStand stand);
        Task<IReadOnlyList<OoArtikelKopf>> ArtikelAsync();
        Task<IReadOnlyList<OoBestandZeile>> BestaendeAsync();
        Task<long> LetzteJournalIdAsync();
        /// <summary>
        /// Takes a pair of long journal positions, nach and bis, which callers can bound using
        /// LetzteJournalIdAsync.
        /// </summary>
        Task<IReadOnlyList<KanalJournalZeile>> WebshopJournalAsync(long nach, long bis);
    }

    /// <summary>
    /// Aus has value 0, so an unset ShopBestandModus reads as Aus.
    /// </summary>
    public enum ShopBestandModus
    {
        Aus,
        Schatten,
        Schreiben,
    }
}
