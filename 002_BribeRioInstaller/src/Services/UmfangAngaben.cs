namespace BribeRio.Installer.Services;

/// <summary>Dateimenge und Laufzeit einer Einrichtung – sichtbar vor dem Start.</summary>
public readonly record struct UmfangMenge(int DownloadMb, int MinutenVon, int MinutenBis);

public static class UmfangAngaben
{
    /// <summary>Vollständige Einrichtung ohne vorhandenen SQL-Server.</summary>
    public static readonly UmfangMenge Komplett = new(420, 5, 15);

    /// <summary>Vollständige Einrichtung, der SQL-Server ist bereits vorhanden.</summary>
    public static readonly UmfangMenge KomplettMitVorhandenemSql = new(115, 2, 5);

    /// <summary>Nur das Programm.</summary>
    public static readonly UmfangMenge Arbeitsplatz = new(115, 1, 3);

    /// <summary>
    /// Only NurProgramm selects Arbeitsplatz, and it ignores sqlVorhanden. Every other scope is
    /// chosen by whether SQL Server already exists.
    /// </summary>
    public static UmfangMenge Fuer(EinrichtungsUmfang umfang, bool sqlVorhanden)
        => umfang == EinrichtungsUmfang.NurProgramm ? Arbeitsplatz
         : sqlVorhanden ? KomplettMitVorhandenemSql
         : Komplett;
}
