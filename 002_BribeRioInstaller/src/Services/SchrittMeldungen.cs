using BribeRio.Installer.Localization;

namespace BribeRio.Installer.Services;

/// <summary>
/// Eine <see cref="SchrittMeldung"/> an einen alten <see cref="IProgress{T}"/> melden, ohne die
/// strukturierte Meldung zu verlieren. Ein Empfänger, der noch den vorgeformten Text erwartet,
/// bekommt ihn hier übersetzt.
/// </summary>
public static class SchrittMeldungen
{
    public static void Melden(this IProgress<(string Text, double Prozent)>? ziel, SchrittMeldung meldung)
    {
        // Structured receivers get the message unformatted and the plain Report is skipped, so it
        // is not reported twice.
        if (ziel is ISchrittFortschritt strukturiert) { strukturiert.Melden(meldung); return; }
        // Older receivers get the text translated into the current installer language; a null
        // target is ignored.
        ziel?.Report((InstallerSprache.Instanz.F(meldung.Schluessel, meldung.Werte), meldung.Prozent));
    }
}
