/*
 * Holds a down-payment plan for a base document. Each position has a type, a percentage, an
 * amount, a label and an optional due date, plus the ID of the invoice document once one has been
 * created from it.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Abrechnung
{
    /// <summary>Ein einzelner Baustein eines Abschlagsplans.</summary>
    public sealed class AbschlagsPlanPosition
    {
        public int Nr { get; set; }
        public AbschlagsPlanTyp Typ { get; set; }
        public decimal Prozent { get; set; }
        public decimal Betrag { get; set; }
        public string Bezeichnung { get; set; } = string.Empty;
        public System.DateTime? Faelligkeit { get; set; }
        public int? ErzeugteRechnungDokumentId { get; set; }
    }

    /// <summary>Abschlagsplan zu einem Basisdokument.</summary>
    public sealed class AbschlagsPlan
    {
        public int BasisDokumentId { get; set; }
        public List<AbschlagsPlanPosition> Positionen { get; set; } = new();
        public int Version { get; set; } = 1;
    }
}
