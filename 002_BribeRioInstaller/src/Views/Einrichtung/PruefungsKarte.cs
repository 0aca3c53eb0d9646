using System.Windows.Controls;

namespace BribeRio.Installer.Views.Einrichtung;

/// <summary>Die aufklappbare Karte der Systemprüfung auf der Startseite.</summary>
public class PruefungsKarte : Expander
{
    /// <summary>Der Fokus geht auf den Kopf der Karte.</summary>
    public void KopfFokussieren() => Focus();

    /// <summary>Der Bildschirmleser liest die Karte vor.</summary>
    public void Ansagen() => StartAnsicht.Ansagen(this);
}
