/*
 * Caps the card area at 60 percent of the view's height, never below 150: a height of 400 gives
 * 240 and 200 gives 150. A NaN or non-positive height removes the cap.
 */
using System;
using System.Windows.Controls;

namespace BribeRio.Installer.Views.Verwaltung {
    public partial class VerwaltungAnsicht : UserControl {
        public VerwaltungAnsicht() {
            InitializeComponent();
            SizeChanged += (_, e) => KartenRolle.MaxHeight = KartenHoechstHoehe(e.NewSize.Height);
        }

        internal static double KartenHoechstHoehe(double seitenHoehe)
            => (double.IsNaN(seitenHoehe) || seitenHoehe <= 0)
                ? double.PositiveInfinity
                : Math.Max(150, seitenHoehe * 0.6);
    }
}
