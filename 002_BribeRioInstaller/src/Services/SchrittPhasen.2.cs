namespace BribeRio.Installer.Services;

/// <summary>
/// Feste Phasengrenzen je Schritt für die Einrichtungs-Leiste.
/// </summary>
public static class SchrittPhasen
{
    /// <summary>
    /// Der Block eines Laufzeitpakets: der Bereich 0..99, gleichmäßig auf die Pakete aufgeteilt.
    /// </summary>
    public static Teilphase LaufzeitPaket(int index, int anzahl) => new Teilphase(0, 99).Teil(index, anzahl);

    /// <summary>Herunterladen: der erste Teil des Paketblocks.</summary>
    public static Teilphase LaufzeitLaden(Teilphase paket) => paket.Ausschnitt(0, 0.4);

    /// <summary>
    /// Das Einspielen des Pakets: der restliche Teil des Paketblocks.
    /// </summary>
    public static Teilphase LaufzeitInstallieren(Teilphase paket) => paket.Ausschnitt(0.4, 1.0);

    /// <summary>Start des SQL-Setups.</summary>
    public static readonly Teilphase SqlBootstrapper = new Teilphase(0, 3);

    /// <summary>Laden der SQL-Medien.</summary>
    public static readonly Teilphase SqlMedien = new Teilphase(3, 40);

    /// <summary>
    /// Entpacken der SQL-Medien.
    /// </summary>
    public static readonly Teilphase SqlEntpacken = new Teilphase(40, 46);

    /// <summary>
    /// Der eigentliche SQL-Setup-Lauf.
    /// </summary>
    public static readonly Teilphase SqlSetup = new Teilphase(46, 99);

    /// <summary>Typische Dauer des Entpackens.</summary>
    public static readonly TimeSpan SqlEntpackenTypisch = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Typische Dauer des SQL-Setup-Laufs.
    /// </summary>
    public static readonly TimeSpan SqlSetupTypisch = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Herunterladen des Programmpakets.
    /// </summary>
    public static readonly Teilphase AppLaden = new Teilphase(0, 70);

    /// <summary>
    /// Installing the program package covers the rest of the step after the download, from 70 to
    /// 99.
    /// </summary>
    public static readonly Teilphase AppEinspielen = new Teilphase(70, 99);

    /// <summary>Typische Dauer des Einspielens eines Laufzeitpakets.</summary>
    public static readonly TimeSpan LaufzeitInstallierenTypisch = TimeSpan.FromSeconds(40);
}
