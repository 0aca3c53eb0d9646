/*
 * Computes one overall installation percentage from per-step states. Each step contributes its
 * scope-dependent weight times its completed fraction. A running step's fraction comes from its
 * own percent, else transferred bytes, else a time estimate. The total stays at most 99 until
 * every step is finished or skipped, and Aktualisieren never lets it fall until Zuruecksetzen.
 */
using System;
using System.Linq;

namespace BribeRio.Installer.Services;

/// <summary>
/// A negative Fortschritt means no percent is known, so Anteil falls back to Transfer and then to
/// Laufzeit.
/// </summary>
public readonly record struct SchrittStand(
    string Schluessel,
    EinrichtungsSchrittStatus Status,
    double Fortschritt = -1,
    TransferStand? Transfer = null,
    TimeSpan Laufzeit = default);

public sealed class Gesamtfortschritt
{
    public const double OberGrenzeLaufend = 99.0;
    public const double ZeitschaetzungGrenze = 0.90;

    private double _hoechster;

    public double Prozent => _hoechster;

    /// <summary>
    /// The listed weights sum to 100 in both scopes; unknown keys weigh 1, and claude weighs 0, so
    /// it never moves the percentage.
    /// </summary>
    public static double Gewicht(string schluessel, EinrichtungsUmfang umfang) => umfang == EinrichtungsUmfang.NurProgramm
        ? schluessel switch { "laufzeit" => 20, "app" => 72, "verknuepfung" => 8, "claude" => 0, _ => 1 }
        : schluessel switch { "suchen" => 2, "sqlinstall" => 60, "dbanlegen" => 3, "speichern" => 2, "laufzeit" => 8, "app" => 22, "verknuepfung" => 3, "claude" => 0, _ => 1 };

    public static TimeSpan TypischeDauer(string schluessel) => schluessel switch
    {
        "suchen" => TimeSpan.FromSeconds(3),
        "sqlinstall" => TimeSpan.FromMinutes(6),
        "dbanlegen" => TimeSpan.FromSeconds(10),
        "speichern" => TimeSpan.FromSeconds(5),
        "laufzeit" => TimeSpan.FromSeconds(90),
        "app" => TimeSpan.FromSeconds(90),
        "verknuepfung" => TimeSpan.FromSeconds(2),
        "claude" => TimeSpan.FromSeconds(2),
        _ => TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Running steps are capped at 0.99, so only Fertig or Uebersprungen count as whole; any other
    /// status counts 0.
    /// </summary>
    public static double Anteil(SchrittStand schritt) => schritt.Status switch
    {
        EinrichtungsSchrittStatus.Fertig => 1.0,
        EinrichtungsSchrittStatus.Uebersprungen => 1.0,
        EinrichtungsSchrittStatus.Laeuft => Math.Clamp(
            schritt.Fortschritt >= 0 ? schritt.Fortschritt / 100.0
            : schritt.Transfer is { Gesamt: > 0 } t ? t.Geladen / (double)t.Gesamt
            : Zeitschaetzung(schritt.Laufzeit, TypischeDauer(schritt.Schluessel)), 0.0, 0.99),
        _ => 0.0
    };

    public static double Zeitschaetzung(TimeSpan laufzeit, TimeSpan typisch)
    {
        if (laufzeit <= TimeSpan.Zero || typisch <= TimeSpan.Zero)
        {
            return 0.0;
        }

        // At laufzeit equal to typisch this gives 0.9 × (1 − e⁻¹) ≈ 0.57; the value approaches
        // 0.90 but never reaches it.
        return ZeitschaetzungGrenze * (1.0 - Math.Exp(-laufzeit.TotalSeconds / typisch.TotalSeconds));
    }

    public double Aktualisieren(EinrichtungsUmfang umfang, System.Collections.Generic.IEnumerable<SchrittStand> schritte)
    {
        var liste = schritte?.ToList() ?? new System.Collections.Generic.List<SchrittStand>();
        // A null or empty list leaves the last value unchanged.
        if (liste.Count == 0)
        {
            return _hoechster;
        }

        double gesamtgewicht = liste.Sum(s => Gewicht(s.Schluessel, umfang));
        double roh;
        if (liste.All(s => s.Status is EinrichtungsSchrittStatus.Fertig or EinrichtungsSchrittStatus.Uebersprungen))
        {
            roh = 100.0;
        }
        else if (gesamtgewicht <= 0)
        {
            roh = 0.0;
        }
        else
        {
            // Example, full scope: suchen finished (2) and sqlinstall at 50 % (60 × 0.5 = 30),
            // with the rest pending, gives 32.
            roh = 100.0 * liste.Sum(s => Gewicht(s.Schluessel, umfang) * Anteil(s)) / gesamtgewicht;
            roh = Math.Min(roh, OberGrenzeLaufend);
        }

        // Keeping the maximum means the displayed progress never moves backward within one run.
        _hoechster = Math.Max(_hoechster, Math.Clamp(roh, 0.0, 100.0));
        return _hoechster;
    }

    public void Zuruecksetzen() => _hoechster = 0.0;
}
