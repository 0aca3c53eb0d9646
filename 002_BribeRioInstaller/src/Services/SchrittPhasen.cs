/*
 * Maps progress within one part of a step onto a range of that step's own percentage. Teilphase
 * scales a 0–100 value or an elapsed time into its range and splits itself into slices.
 * SchrittPhasen holds the fixed ranges for the runtime, SQL and app steps, each ending at 99, in
 * line with the 0.99 cap in Anteil.
 */
using System;

namespace BribeRio.Installer.Services;

public readonly record struct Teilphase(double Von, double Bis)
{
    /// <summary>
    /// A negative percent yields Von; for example, Teilphase(3, 40).Bei(50) = 3 + 37 × 0.5 = 21.5.
    /// </summary>
    public double Bei(double prozent) => prozent < 0 ? Von : Von + (Bis - Von) * Math.Clamp(prozent, 0, 100) / 100.0;

    /// <summary>
    /// Dividing by the 0.90 cap stretches the estimate over the whole range, so it approaches Bis.
    /// </summary>
    public double NachZeit(TimeSpan laufzeit, TimeSpan typisch) =>
        Von + (Bis - Von) * Gesamtfortschritt.Zeitschaetzung(laufzeit, typisch) / Gesamtfortschritt.ZeitschaetzungGrenze;

    public Teilphase Teil(int index, int anzahl)
    {
        if (anzahl <= 1)
        {
            return this;
        }

        // Example: LaufzeitPaket(1, 3) splits 0–99 into widths of 33 and returns 33–66;
        // out-of-range indexes are clamped to the first or last slice.
        double breite = (Bis - Von) / anzahl;
        int i = Math.Clamp(index, 0, anzahl - 1);
        return new Teilphase(Von + i * breite, Von + (i + 1) * breite);
    }

    /// <summary>
    /// von and bis are fractions of the width, so Ausschnitt(0, 1) returns the same range.
    /// </summary>
    public Teilphase Ausschnitt(double von, double bis) => new(Von + (Bis - Von) * von, Von + (Bis - Von) * bis);
}

public static class SchrittPhasen
{
    public static Teilphase LaufzeitPaket(int index, int anzahl) => new Teilphase(0, 99).Teil(index, anzahl);
    /// <summary>
    /// For the slice 33–66, loading covers 33–46.2 and installing covers 46.2–66.
    /// </summary>
    public static Teilphase LaufzeitLaden(Teilphase paket) => paket.Ausschnitt(0.0, 0.40);
    public static Teilphase LaufzeitInstallieren(Teilphase paket) => paket.Ausschnitt(0.40, 1.0);

    public static readonly Teilphase SqlBootstrapper = new(0, 3);
    public static readonly Teilphase SqlMedien = new(3, 40);
    public static readonly Teilphase SqlEntpacken = new(40, 46);
    public static readonly Teilphase SqlSetup = new(46, 99);

    public static readonly TimeSpan SqlEntpackenTypisch = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan SqlSetupTypisch = TimeSpan.FromMinutes(5);

    public static readonly Teilphase AppLaden = new(0, 70);
    public static readonly Teilphase AppEinspielen = new(70, 99);
    public static readonly TimeSpan LaufzeitInstallierenTypisch = TimeSpan.FromSeconds(40);
}
