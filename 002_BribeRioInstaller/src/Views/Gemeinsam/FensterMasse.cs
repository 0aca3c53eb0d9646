using System.Windows;

namespace BribeRio.Installer.Views.Gemeinsam;

/// <summary>
/// Die Maße eines Fensters: Größe, Mindestgröße und Höchstgröße.
/// </summary>
/// <param name="Breite">Die Breite.</param>
/// <param name="Hoehe">Die Höhe.</param>
/// <param name="MinBreite">Die kleinste Breite.</param>
/// <param name="MinHoehe">Die kleinste Höhe.</param>
/// <param name="MaxBreite">Die höchste Breite.</param>
/// <param name="MaxHoehe">Die höchste Höhe.</param>
public readonly record struct FensterMasse(
    double Breite, double Hoehe, double MinBreite, double MinHoehe, double MaxBreite, double MaxHoehe);
