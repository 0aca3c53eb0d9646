
namespace BribeRio.SharedModels.Auftragsabschluss
{
    public class AuftragsabschlussSnapshot
    {
        public int Id { get; set; }

        public string Abrechnungsstatus { get; set; } = string.Empty;

        public int ArbeitsberichtId { get; set; }

        public string Arbeitskosten { get; set; } = string.Empty;

        public string Arbeitsminuten { get; set; } = string.Empty;

        public List<object> Arbeitszeiten { get; set; }

        public string Auftragsart { get; set; } = string.Empty;

        public string Auftragsnummer { get; set; } = string.Empty;

        public string DurchgefuehrttalsaLixen { get; set; } = string.Empty;

        public int FirmaId { get; set; }

        public string FreigegebenAmUtc { get; set; } = string.Empty;

        public int FreigegebenVonMitarbeiterId { get; set; }

        public string FreigegebenVonName { get; set; } = string.Empty;

        public string Generation { get; set; } = string.Empty;

        public string KundeName { get; set; } = string.Empty;

        public int LaufkarteId { get; set; }

        public string LaufkartenNummer { get; set; } = string.Empty;

        public string MangelberichtNummer { get; set; } = string.Empty;

        public string MangelberichtSnapshotJson { get; set; } = string.Empty;

        public List<object> Materialien { get; set; }

        public string Materialkosten { get; set; } = string.Empty;

        public string MaterialkostenVollstaendig { get; set; } = string.Empty;

        public string ObjektName { get; set; } = string.Empty;

        public string QuellenHash { get; set; } = string.Empty;

        public int ReparaturId { get; set; }

        public string Status { get; set; } = string.Empty;

        public string Versandstatus { get; set; } = string.Empty;
    }
}
