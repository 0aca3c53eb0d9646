using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels
{
    /// <summary>
    /// Die Angaben einer Rechnungskorrektur: Art, Grund und Richtung, der Bezug zur Rechnung,
    /// die festgeschriebenen Beträge und die Wirkung auf den Bestand.
    /// </summary>
    public class RechnungskorrekturMetadata
    {
        public Korrekturtyp? Korrekturtyp { get; set; }
        public Korrekturart? Korrekturart { get; set; }
        public Korrekturgrund? Korrekturgrund { get; set; }
        public KorrekturRichtung? KorrekturRichtung { get; set; }

        public int? BezugRechnungId { get; set; }
        public string? BezugRechnungNr { get; set; }
        public DateTime? OriginalLeistungVon { get; set; }
        public DateTime? OriginalLeistungBis { get; set; }

        /// <summary>Stand der Festschreibung (KorrekturFestschreibung.Version).</summary>
        public string? Version { get; set; }
        public decimal? UrspruenglicherRechnungsbetrag { get; set; }
        public decimal? BisherigeKorrekturen { get; set; }
        public List<string>? BisherigeKorrekturNummern { get; set; }
        public decimal? NeuerRechnungsbetrag { get; set; }

        public Bestandswirksamkeit? Bestandswirksamkeit { get; set; }
        public RechnungskorrekturWarenrueckgabe? Warenrueckgabe { get; set; }
        /// <summary>Die Rückgabe bucht den Lagerbestand zurück.</summary>
        public bool? RueckgabeBuchtLager { get; set; }
    }

    /// <summary>Die Warenrückgabe zu einer Rechnungskorrektur.</summary>
    public class RechnungskorrekturWarenrueckgabe
    {
        public WarenrueckgabeStatus Status { get; set; }
    }
}
