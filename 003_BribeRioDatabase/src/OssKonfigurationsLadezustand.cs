namespace BribeRio.Database;

/// <summary>Ladezustand der OSS-Konfiguration im Cache.</summary>
public enum OssKonfigurationsLadezustand
{
    NichtGeladen,
    Laedt,
    Geladen,
    ErneutLaden,
    Fehler,
}
