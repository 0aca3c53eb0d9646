using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Auftragsabschluss
{
    /// <summary>
    /// Plain class without table attributes.
    /// </summary>
    public class AuftragsabschlussSnapshot
    {
        public int Id { get; set; }

        public AuftragsabschlussAbrechnungsstatus Abrechnungsstatus { get; set; }

        public int? ArbeitsberichtId { get; set; }

        public decimal Arbeitskosten { get; set; }

        public int Arbeitsminuten { get; set; }

        /// <summary>
        /// No initializer, so this is null on a new instance, not an empty list.
        /// </summary>
        public IReadOnlyList<AuftragsabschlussArbeitszeitSnapshot> Arbeitszeiten { get; set; }

        public string Auftragsart { get; set; } = string.Empty;

        public string Auftragsnummer { get; set; } = string.Empty;

        public string DurchgefuehrteArbeiten { get; set; } = string.Empty;

        public int FirmaId { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        public DateTime FreigegebenAmUtc { get; set; }

        public int? FreigegebenVonMitarbeiterId { get; set; }

        public string FreigegebenVonName { get; set; } = string.Empty;

        public int Generation { get; set; }

        public string KundeName { get; set; } = string.Empty;

        public int? LaufkarteId { get; set; }

        public string LaufkartenNummer { get; set; } = string.Empty;

        public string MangelberichtNummer { get; set; } = string.Empty;

        public string MangelberichtSnapshotJson { get; set; } = string.Empty;

        /// <summary>
        /// Like Arbeitszeiten, this is null until assigned.
        /// </summary>
        public IReadOnlyList<AuftragsabschlussMaterialSnapshot> Materialien { get; set; }

        /// <summary>
        /// Nullable and set apart from MaterialkostenVollstaendig; this class derives neither from
        /// Materialien.
        /// </summary>
        public decimal? Materialkosten { get; set; }

        public bool MaterialkostenVollstaendig { get; set; }

        public string ObjektName { get; set; } = string.Empty;

        public string QuellenHash { get; set; } = string.Empty;

        public int ReparaturId { get; set; }

        public AuftragsabschlussStatus Status { get; set; }

        public AuftragsabschlussVersandstatus Versandstatus { get; set; }
    }
}
