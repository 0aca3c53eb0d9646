namespace BribeRio.Installer.Services;

/// <summary>Dateimenge und erwartete Downloadgröße je gewähltem Umfang.</summary>
public static class UmfangAngaben
{
    /// <summary>
    /// Fixed estimates per scope; the SQL-less scopes share the file count 115 and differ only in
    /// download size.
    /// </summary>
    public static readonly UmfangMenge Komplett = new(Dateien: 420, MindestMb: 5, ErwartetMb: 15);
    public static readonly UmfangMenge KomplettMitVorhandenemSql = new(Dateien: 115, MindestMb: 2, ErwartetMb: 5);
    public static readonly UmfangMenge Arbeitsplatz = new(Dateien: 115, MindestMb: 1, ErwartetMb: 3);

    /// <summary>Menge je Umfang — bei vorhandenem SQL entfällt beim Komplett-Umfang die SQL-Einrichtung.</summary>
    public static UmfangMenge Fuer(EinrichtungsUmfang umfang, bool sqlVorhanden) =>
        umfang == EinrichtungsUmfang.NurProgramm ? Arbeitsplatz
        : sqlVorhanden ? KomplettMitVorhandenemSql
        : Komplett;
}
