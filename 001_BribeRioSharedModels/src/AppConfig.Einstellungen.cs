using BribeRio.SharedModels.Community;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Kontierung;
using BribeRio.SharedModels.Speicherorte;

namespace BribeRio.SharedModels;

/// <summary>Die Einstellungen, die die Regeln in 001 und das Speichern in 003 lesen und schreiben.</summary>
public partial class AppConfig
{
    // Speicherorte: der wirksame Pfad und der Firmenwert je Art (SpeicherorteFirma)
    public string? DokumentePfad { get; set; }
    public string? DokumentePfadFirma { get; set; }
    public string? BelegAnhaengePfad { get; set; }
    public string? BelegAnhaengePfadFirma { get; set; }
    public string? ProduktbilderPfad { get; set; }
    public string? ProduktbilderPfadFirma { get; set; }
    public string? AppLogosPfad { get; set; }
    public string? AppLogosPfadFirma { get; set; }
    public string? ZugFeRDXmlPfad { get; set; }
    public string? ZugFeRDXmlPfadFirma { get; set; }
    public string? PacklisteDokumentePfad { get; set; }
    public string? PacklisteDokumentePfadFirma { get; set; }
    public string? VersandLabelPfad { get; set; }
    public string? VersandLabelPfadFirma { get; set; }
    public string? AiChatPfad { get; set; }
    public string? AiChatPfadFirma { get; set; }
    public SpeicherorteAenderung? SpeicherorteAenderung { get; set; }

    // Kundengruppen (KundengruppenRegeln)
    public List<string>? Kundengruppen { get; set; }
    public string? KundengruppeStandard { get; set; }

    // Buchhaltung (KontenrahmenRegeln, GegenkontoZuordnungRegeln)
    public Kontenrahmen Kontenrahmen { get; set; }
    public bool KontenrahmenBestaetigt { get; set; }
    public GegenkontoZuordnung? GegenkontoZuordnung { get; set; }

    // KI (CommunityKiRegeln, EigeneKiRegeln; null heißt: nicht gesetzt)
    public CommunityKiEinstellungen? CommunityKi { get; set; }
    public bool? EigeneKiImBrowser { get; set; }
}
