/*
 * Holds one invoice's analysis within a run as a mutable record tied to a company and a session,
 * with the analysis content kept as a JSON string in DatenJson. Kopie returns a memberwise copy,
 * and every field is a value type or a string, so changing the copy leaves the original unchanged.
 */
using System;

namespace BribeRio.SharedModels.Forderungsanalyse
{
    /// <summary>
    /// Eine Rechnung und ihre Analyse in einem Lauf.
    /// </summary>
    public sealed class ForderungsFall
    {
        public long Id { get; set; }
        public int FirmaId { get; set; }
        public long SitzungId { get; set; }

        public int RechnungId { get; set; }
        /// <summary>
        /// RechnungNr defaults to an empty string, so it is non-null on a new instance, while
        /// KundeName and Grund start as null.
        /// </summary>
        public string RechnungNr { get; set; } = "";
        public int? KundeId { get; set; }
        public string KundeName { get; set; }

        public string Grund { get; set; }
        public decimal? Offen { get; set; }
        public decimal? OffenLautListe { get; set; }
        public string Waehrung { get; set; } = "EUR";
        public DateTime? Faellig { get; set; }
        public int? TageUeberfaellig { get; set; }

        public string Einteilung { get; set; }
        public string NaechsteAktion { get; set; }
        /// <summary>
        /// A new case starts with Bearbeitungsstand and Fallgruppe set to "offen" and Quellenstand
        /// set to "nicht_geprueft" until something sets them otherwise.
        /// </summary>
        public string Bearbeitungsstand { get; set; } = "offen";
        public string Fallgruppe { get; set; } = "offen";
        public string Quellenstand { get; set; } = "nicht_geprueft";
        public int? Stufe { get; set; }
        public int Prioritaet { get; set; }
        public bool Veraltet { get; set; }
        public string EingabenHash { get; set; }

        public DateTime? AusgewertetAm { get; set; }
        public DateTime? BelegGeprueftAm { get; set; }
        public string DatenJson { get; set; }
        public int Version { get; set; } = 1;
        public DateTime AngelegtAm { get; set; }
        public DateTime GeaendertAm { get; set; }

        public ForderungsFall Kopie() => (ForderungsFall)MemberwiseClone();
    }
}
