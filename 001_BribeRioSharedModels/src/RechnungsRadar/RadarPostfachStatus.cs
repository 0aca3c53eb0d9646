namespace BribeRio.SharedModels.RechnungsRadar;
/// <summary>
/// Status of one mailbox: its folder, whether a password is stored, and the known archive range.
/// </summary>
public sealed class RadarPostfachStatus
{
    public string Adresse { get; set; } = "";
    public string Ordner { get; set; } = "";
    public bool PasswortVorhanden { get; set; }
    public bool NachladenGeprueft { get; set; }
    public bool Gesperrt { get; set; }
    public string Hinweis { get; set; } = "";
    public DateTime? ArchivVon { get; set; }
    public DateTime? ArchivBis { get; set; }
}
