namespace BribeRio.Installer.Services;

/// <summary>
/// Die Aufrufe der SQL-Server-Express-Einrichtung: das Installationsprogramm lädt die Medien,
/// die Medien entpacken sich, das Setup legt die Instanz <see cref="Instanz"/> an. Der Ausgang
/// jedes Aufrufs folgt seinem Exit-Code (3010/1641: geglückt, Neustart nötig).
/// </summary>
public static class SqlExpressSetup
{
    /// <summary>Die eigene Instanz des Installers.</summary>
    public const string Instanz = "SQLEXPRESS01";

    public static string MedienArgumente(string medienOrdner) =>
        $"/ACTION=Download /MEDIAPATH=\"{medienOrdner}\" /MEDIATYPE=Core /QUIET";

    public static string EntpackenArgumente(string zielOrdner) => $"/Q /X:\"{zielOrdner}\"";

    /// <param name="verwalter">Die Konten, die die Instanz verwalten (sysadmin).</param>
    public static string SetupArgumente(IEnumerable<string> verwalter) =>
        $"/Q /ACTION=Install /FEATURES=SQLENGINE /INSTANCENAME={Instanz} /IACCEPTSQLSERVERLICENSETERMS " +
        "/UPDATEENABLED=False /SQLSYSADMINACCOUNTS=" + string.Join(" ", verwalter.Select(k => "\"" + k + "\""));

    /// <summary>Der Ausgang eines Aufrufs; die Meldung nennt den Exit-Code, den <see cref="FehlerDeutung"/> liest.</summary>
    public static SqlInstallErgebnis Ergebnis(string aufruf, int exitCode) =>
        exitCode == 0 || FehlerDeutung.IstErfolgMitNeustart(exitCode)
            ? new SqlInstallErgebnis(true, "", @".\" + Instanz, exitCode != 0)
            : new SqlInstallErgebnis(false, $"{aufruf}: Exitcode {exitCode}", null, false);
}
