namespace BribeRio.Installer.Services;

//Die Meldungen des Einspielens der eigenen Anwendung.
//
//Sie werden von den Installationsdiensten und der Oberfläche gemeinsam genutzt und liegen darum hier.
public static class AppEinspielen
{
    //Ein Stand innerhalb der Phase des Ladens.
    public static void Laden(IProgress<(string, double)>? fortschritt, string schluessel, double prozent) =>
        SchrittMeldungen.Melden(fortschritt, SchrittMeldung.Satz(schluessel, SchrittPhasen.AppLaden.Bei(prozent)));

    //Das Einspielen beginnt.
    public static void Beginnt(IProgress<(string, double)>? fortschritt) =>
        SchrittMeldungen.Melden(fortschritt, SchrittMeldung.Einspielen("Dienste.App.Installieren",
            SchrittPhasen.AppEinspielen.Von));

    //Eine Phase des Installationsdienstes meldet sich. Die Phase setzt den Satz, der Prozentwert stammt vom Dienst; ohne Schlüssel geht der Text des Dienstes unverändert weiter.
    public static void PhaseMelden(IProgress<(string, double)>? fortschritt, UpdateInstallationService.InstallPhase phase,
        string diensttext, int prozent)
    {
        var schluessel = Schluessel(phase);
        // The service percentage is mapped into the install range, so the bar stays within the
        // share this phase owns.
        var wert = SchrittPhasen.AppEinspielen.Bei(prozent);
        // A phase with no key passes the service text through unchanged, but it still gets the
        // scaled value.
        if (schluessel != null)
            SchrittMeldungen.Melden(fortschritt, SchrittMeldung.Einspielen(schluessel, wert));
        else
            fortschritt?.Report((diensttext, wert));
    }

    //Die Phase des Dienstes als immer gleicher Schlüssel, die Sprache wird im Text gesucht.
    public static string? Schluessel(UpdateInstallationService.InstallPhase phase) => phase switch {
        UpdateInstallationService.InstallPhase.Entpacken => "Dienste.Phase.Entpacken",
        UpdateInstallationService.InstallPhase.Validierung => "Dienste.Phase.Pruefen",
        UpdateInstallationService.InstallPhase.Backup => "Dienste.Phase.Sichern",
        UpdateInstallationService.InstallPhase.Installation => "Dienste.Phase.Kopieren",
        UpdateInstallationService.InstallPhase.Validierung_Final => "Dienste.Phase.Pruefen",
        UpdateInstallationService.InstallPhase.Abschluss => "Dienste.Detail.Installiert",
        UpdateInstallationService.InstallPhase.Rollback => "Dienste.Phase.Rollback",
        _ => null,
    };
}
