namespace BribeRio.Installer.ViewModels.Einrichtung;

/// <summary>Was den Start der Einrichtung aufhält: ein Blocker der Systemprüfung oder ein ungültiger Datenbankname.</summary>
public enum StartHindernis { Blocker, Datenbankname }
