using System;
using System.Windows;
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung;

/// <summary>
/// Die Verwaltungsansicht: die Karte im Rollbereich, deren Höchsthöhe der
/// Seitenhöhe folgt.
/// </summary>
public partial class VerwaltungAnsicht : UserControl
{
    public VerwaltungAnsicht()
    {
        InitializeComponent();
        // The limit is recomputed on every resize. For example, a page of 400 gives 240, and a
        // page of 200 gives 150, because 120 is below the minimum.
        SizeChanged += (_, e) =>
            KartenRolle.MaxHeight = KartenHoechstHoehe(e.NewSize.Height);
    }

    /// <summary>
    /// Die Höchsthöhe der Karte: 60 % der Seitenhöhe, mindestens 150;
    /// ohne gültige Seitenhöhe unbegrenzt.
    /// </summary>
    internal static double KartenHoechstHoehe(double seitenHoehe) =>
        double.IsNaN(seitenHoehe) || seitenHoehe <= 0
            ? double.PositiveInfinity
            : Math.Max(150, seitenHoehe * 0.6);
}
