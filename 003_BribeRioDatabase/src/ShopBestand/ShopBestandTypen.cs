/*
 * Shared data shapes for shop stock synchronisation: a record for a company's state and a mutable
 * class for each article's stock figures.
 */
using BribeRio.SharedModels;

namespace BribeRio.Database.ShopBestand
{
    /// <summary>Zustand der Bestandsfreigabe einer Firma.</summary>
    public sealed record ShopBestandFirma(
        ShopBestandModus Modus, long? JournalGrenze, long? JournalGrenzeSchatten,
        DateTime? LetzteRundeUtc, DateTime? LetzterFehlerUtc, string? Meldung)
    {
        /// <summary>
        /// Default value with mode Aus and every other field null.
        /// </summary>
        public static readonly ShopBestandFirma Neu = new(
            ShopBestandModus.Aus, null, null, null, null, null);
    }

    public sealed class ShopBestandArtikelStand
    {
        public int ProduktId { get; set; }
        public string ArtikelNr { get; set; } = "";
        public Guid? ShopProduktId { get; set; }
        /// <summary>
        /// Integer counts for each side, StandOo and StandShop, plus Abgestimmt and KanalOffen; no
        /// relation between them is enforced here.
        /// </summary>
        public int StandOo { get; set; }
        public int StandShop { get; set; }
        public int Abgestimmt { get; set; }
        public int KanalOffen { get; set; }

        public string? OffenVorgang { get; set; }
        public int? OffenDelta { get; set; }
        public int? OffenErwartet { get; set; }
        public DateTime? OffenSeitUtc { get; set; }
        public string? Meldung { get; set; }
    }
}
