/*
 * Holds one analysis run over invoices at a cut-off date as a mutable record: its selection as
 * JSON, the expected count, status, summary JSON and a lease with owner and expiry. Kopie returns
 * a memberwise copy, and all fields are value types, Guids or strings, so the copy changes
 * independently.
 */
using System;

namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>
    /// Eine Forderungsanalyse-Sitzung: ein Lauf über Rechnungen zu einem Stichtag.
    /// </summary>
    public sealed class ForderungsSitzung
    {
        public long Id { get; set; }
        public int FirmaId { get; set; }

        public Guid Schluessel { get; set; }
        public string Titel { get; set; } = "";
        public DateTime Stichtag { get; set; }

        public string Auswahlart { get; set; } = "alle_offenen";
        /// <summary>
        /// A new session starts with Auswahlart "alle_offenen", an empty JSON object as its
        /// selection and Status "laeuft".
        /// </summary>
        public string AuswahlJson { get; set; } = "{}";
        public int Erwartet { get; set; }
        public bool OcrErlaubt { get; set; }

        public string Status { get; set; } = "laeuft";
        public string ZusammenfassungJson { get; set; }
        public DateTime? DatenStand { get; set; }

        public DateTime? LeaseBis { get; set; }
        public string LeaseVon { get; set; }
        public int Version { get; set; } = 1;
        public string AngelegtVon { get; set; }
        public Guid? UserId { get; set; }
        public DateTime AngelegtAm { get; set; }
        public DateTime GeaendertAm { get; set; }
        public string GeaendertVon { get; set; }

        public ForderungsSitzung Kopie() => (ForderungsSitzung)MemberwiseClone();
    }
}
