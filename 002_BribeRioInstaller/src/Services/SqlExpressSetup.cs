using System.Security.Cryptography;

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
    /// <param name="saKennwort">Mit einem Kennwort für „sa“ nimmt die Instanz auch SQL-Logins an (gemischter Modus).</param>
    public static string SetupArgumente(IEnumerable<string> verwalter, string? saKennwort = null) =>
        $"/Q /ACTION=Install /FEATURES=SQLENGINE /INSTANCENAME={Instanz} /IACCEPTSQLSERVERLICENSETERMS " +
        "/UPDATEENABLED=False /SQLSYSADMINACCOUNTS=" + string.Join(" ", verwalter.Select(k => "\"" + k + "\""))
        + (saKennwort is null ? "" : $" /SECURITYMODE=SQL /SAPWD=\"{saKennwort}\"");

    /// <summary>Ein zufälliges starkes Kennwort für „sa“, das das Setup im gemischten Modus verlangt. Es wird weder
    /// abgelegt noch gezeigt: angemeldet wird mit dem SQL-Login der Experten-Karte.</summary>
    public static string SaKennwort()
    {
        string kennwort;
        do kennwort = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 24);
        while (!kennwort.Any(char.IsUpper) || !kennwort.Any(char.IsLower) || !kennwort.Any(char.IsDigit));
        return kennwort;
    }

    /// <summary>Der Ausgang eines Aufrufs; die Meldung nennt den Exit-Code, den <see cref="FehlerDeutung"/> liest.</summary>
    public static SqlInstallErgebnis Ergebnis(string aufruf, int exitCode) =>
        exitCode == 0 || FehlerDeutung.IstErfolgMitNeustart(exitCode)
            ? new SqlInstallErgebnis(true, "", @".\" + Instanz, exitCode != 0)
            : new SqlInstallErgebnis(false, $"{aufruf}: Exitcode {exitCode}", null, false);
}
