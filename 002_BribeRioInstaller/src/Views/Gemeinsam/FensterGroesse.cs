using System;
using System.Windows;

namespace BribeRio.Installer.Views.Gemeinsam {
    /// <summary>Die begrenzten Fenstermasse samt der hoechsten Groesse, die die
    /// Arbeitsflaeche zulaesst.</summary>
    public readonly record struct FensterMasse(double Breite, double Hoehe,
                                              double MinBreite, double MinHoehe,
                                              double MaxBreite, double MaxHoehe);

    /// <summary>Haelt das Installer-Fenster im sichtbaren Bereich des Bildschirms.</summary>
    public static class FensterGroesse {
        /// <summary>Begrenzt Breite/Hoehe und Mindestmasse so, dass die Werte vom
        /// sichtbaren Bereich gedeckt sind. NaN bleibt NaN. Die eigentliche Logik
        /// ist abbildbar, damit sie ohne ein WPF-Fenster geprueft werden kann.</summary>
        public static FensterMasse Begrenzen(double breite, double hoehe,
                                             double minBreite, double minHoehe,
                                             Size arbeitsflaeche) {
            // NaN means automatic sizing and passes through unchanged. Other values are capped at
            // the limit.
            double Kappen(double wert, double grenze)
                => double.IsNaN(wert) ? wert : Math.Min(wert, grenze);
            // An empty, negative or NaN work area gives no limit. The sizes stay as passed and the
            // maxima are infinite.
            if (arbeitsflaeche.Width <= 0 || arbeitsflaeche.Height <= 0
                || double.IsNaN(arbeitsflaeche.Width) || double.IsNaN(arbeitsflaeche.Height))
                return new FensterMasse(breite, hoehe, minBreite, minHoehe, double.PositiveInfinity, double.PositiveInfinity);
            // Example: work area 1280×720, window 1400×800, minimum 900×760. This gives a size of
            // 1280×720, a minimum of 900×720 and a maximum of 1280×720. Minimums are capped too,
            // so they never exceed the maxima.
            return new FensterMasse(
                Kappen(breite, arbeitsflaeche.Width),
                Kappen(hoehe, arbeitsflaeche.Height),
                Math.Min(minBreite, arbeitsflaeche.Width),
                Math.Min(minHoehe, arbeitsflaeche.Height),
                arbeitsflaeche.Width,
                arbeitsflaeche.Height);
        }

        public static void AufArbeitsflaecheBegrenzen(Window fenster) {
            try {
                // Work area of the primary screen without the taskbar, in device-independent
                // units.
                var arbeitsflaeche = SystemParameters.WorkArea;
                var masse = Begrenzen(fenster.Width, fenster.Height,
                                      fenster.MinWidth, fenster.MinHeight, arbeitsflaeche.Size);
                fenster.MinWidth = masse.MinBreite;
                fenster.MinHeight = masse.MinHoehe;
                fenster.MaxWidth = masse.MaxBreite;
                fenster.MaxHeight = masse.MaxHoehe;
                // NaN keeps the window on automatic sizing, so it is not written back.
                if (!double.IsNaN(masse.Breite)) fenster.Width = masse.Breite;
                if (!double.IsNaN(masse.Hoehe)) fenster.Height = masse.Hoehe;
            } catch (Exception) { }
        }
    }
}
