namespace BribeRio.Installer.Services;

/// <summary>
/// Reine Rechenlogik für die Einrichtungs-Leiste, ohne WPF-Abhängigkeit.
/// </summary>
// ─────────────────────────────────────────────────────────────────────────────
// Die Rechnung (über alle Schritte des Umfangs):
//
//     gesamt = 100 · Σ(gewichtᵢ · anteilᵢ) / Σ(gewichtᵢ)
//
// anteilᵢ eines laufenden Schritts kommt aus der genauesten vorhandenen Quelle:
//
//   1. Prozentstand des Schritts,
//   2. Transfer-Fortschritt (geladen / gesamt),
//   3. Zeitschätzung aus der Laufzeit.
//
// Drei Vereinbarungen:
//
//   * 99 statt 100 laufend. Die 100 steht ausschließlich für „alle Schritte erledigt".
//   * Die Zeitschätzung bleibt unter 0,9; der Anteil eines laufenden Schritts höchstens 0,99.
//   * Monoton. Der Gesamtstand sinkt nie.
// ─────────────────────────────────────────────────────────────────────────────
public sealed class Gesamtfortschritt
{
    /// <summary>Obergrenze, solange der Lauf noch nicht beendet ist — die 100 gehört <b>nur</b> dem Abschluss.</summary>
    public const double OberGrenzeLaufend = 99.0;

    /// <summary>
    /// Deckel der reinen Zeitschätzung. Die Kurve <c>1 − e^(−Laufzeit/Richtwert)</c> strebt gegen 1;
    /// mit diesem Faktor bleibt die Schätzung unter 0,9.
    /// </summary>
    public const double ZeitschaetzungGrenze = 0.9;

    /// <summary>
    /// Highest value reached so far; it only ever rises until Zuruecksetzen is called.
    /// </summary>
    private double _hoechster;

    /// <summary>
    /// Gewicht eines Schritts. SQL Server ist der längste Block und bekommt das höchste Gewicht.
    /// Die Klärhilfe hat Gewicht 0 — sie ist in der Leiste abgehakt, zählt aber nicht in die Bruchrechnung.
    /// </summary>
    public static double Gewicht(string schluessel, EinrichtungsUmfang umfang) => umfang == EinrichtungsUmfang.NurProgramm
        ? schluessel switch
        {
            "laufzeit" => 20,
            "app" => 72,
            "verknuepfung" => 8,
            "claude" => 0,
            _ => 1,
        }
        : schluessel switch
        {
            "suchen" => 2,
            "sqlinstall" => 60,
            "dbanlegen" => 3,
            "speichern" => 2,
            "laufzeit" => 8,
            "app" => 22,
            "verknuepfung" => 3,
            "claude" => 0,
            _ => 1,
        };

    /// <summary>
    /// Typische Dauer je Schritt für die <b>reine Zeitschätzung</b>.
    /// </summary>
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
        _ => TimeSpan.FromSeconds(30),
    };

    /// <summary>Anteil des Schritts am Gesamtstand, <c>0..1</c> — die genaueste vorhandene Quelle gewinnt:</summary>
    public static double Anteil(SchrittStand schritt)
    {
        // Only running steps are computed; finished and FalschenSchritt count in full, and every
        // other status counts as 0.
        switch (schritt.Status)
        {
            case EinrichtungsSchrittStatus.Laeuft: break;
            case EinrichtungsSchrittStatus.Fertig:
            case EinrichtungsSchrittStatus.FalschenSchritt: return 1;
            default: return 0;
        }

        // The first available source wins; a negative Fortschritt means there is no percentage
        // value.
        double anteil;

        // 1. Prozentstand des Schritts
        if (schritt.Fortschritt >= 0)
            anteil = schritt.Fortschritt / 100.0;

        // 2. Transfer-Fortschritt
        else if (schritt.Transfer is { Gesamt: > 0 } transfer)
            anteil = (double)transfer.Geladen / transfer.Gesamt;

        // 3. Reine Zeitschätzung
        else
            anteil = Zeitschaetzung(schritt.Laufzeit, TypischeDauer(schritt.Schluessel));

        // Ein laufender Schritt ist nie ganz fertig.
        return Math.Clamp(anteil, 0, 0.99);
    }

    /// <summary>
    /// Reine Zeitschätzung, Anteil <c>0..0,9</c>: die Kurve <c>1 − e^(−Laufzeit/Richtwert)</c>, mal
    /// <see cref="ZeitschaetzungGrenze"/>. Ohne Laufzeit oder Richtwert ist sie 0.
    /// </summary>
    public static double Zeitschaetzung(TimeSpan laufzeit, TimeSpan typisch)
    {
        // Example: with elapsed time equal to the guide value, 0.9 · (1 − e⁻¹) ≈ 0.569.
        if (laufzeit <= TimeSpan.Zero || typisch <= TimeSpan.Zero) return 0;
        return ZeitschaetzungGrenze * (1 - Math.Exp(-laufzeit.TotalSeconds / typisch.TotalSeconds));
    }

    /// <summary>
    /// Monoton aktualisieren und den bisher höchsten Stand festhalten.
    /// </summary>
    public double Aktualisieren(EinrichtungsUmfang umfang, IEnumerable<SchrittStand> schritte)
    {
        // Null or an empty list leaves the value unchanged and does not reset it to 0.
        var liste = schritte?.ToList() ?? [];
        if (liste.Count == 0) return _hoechster;

        // If every step has weight 0, the division is avoided and the new value becomes 0.
        var summeGewicht = liste.Sum(s => Gewicht(s.Schluessel, umfang));
        var alleErledigt = liste.All(s => s.Status is EinrichtungsSchrittStatus.Fertig
                                                 or EinrichtungsSchrittStatus.FalschenSchritt);

        // 100 gehört nur dem tatsächlichen Abschluss.
        double neu;
        // 100 is only reached when every step is finished or FalschenSchritt, regardless of the
        // weights.
        if (alleErledigt)
        {
            neu = 100;
        }
        else if (summeGewicht <= 0)
        {
            neu = 0;
        }
        else
        {
            // Example: sqlinstall weight 60 at 0.5 and everything else open, out of a total weight
            // of 100, gives 30.
            neu = 100 * liste.Sum(s => Gewicht(s.Schluessel, umfang) * Anteil(s)) / summeGewicht;
            // While the run is still going the value stays capped at 99, even when every share is
            // 0.99.
            neu = Math.Min(neu, OberGrenzeLaufend);
        }

        // The maximum makes the value monotonic, so a falling share never moves the bar backwards.
        _hoechster = Math.Max(_hoechster, Math.Clamp(neu, 0, 100));
        return _hoechster;
    }

    /// <summary>Auf 0 zurück — vor jedem neuen Lauf; sonst bliebe der Stand des vorigen Laufs stehen.</summary>
    public void Zuruecksetzen() => _hoechster = 0;

    /// <summary>Bisher höchster Stand des laufenden Laufs.</summary>
    public double Prozent => _hoechster;
}
