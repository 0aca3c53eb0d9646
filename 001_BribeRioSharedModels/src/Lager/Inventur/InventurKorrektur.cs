using System;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Eine aus der Abweichungsliste bewusst gebuchte Korrektur (Soll/Ist/Differenz mit Grund).
/// <see cref="BewegungsNotiz"/> liefert die Notiz der zugehörigen Bestandsbewegung;
/// <see cref="EkNetto"/> bewertet die Korrekturbewegung.
/// </summary>
public sealed record InventurKorrektur(
    int PositionId,
    int LagerortId,
    int ProduktId,
    int SollMenge,
    int IstMenge,
    int Differenz,
    InventurAbweichungsGrund Grund,
    string Kommentar,
    decimal? EkNetto = null)
{
    /// <summary>Notiz der Bestandsbewegung.</summary>
    public string BewegungsNotiz(string inventurNummer)
    {
        var grundLabel = InventurTexte.GrundLabel(Grund);
        // Differenz is shown as passed in, not recomputed from Soll and Ist. A positive value gets
        // an explicit plus: Soll 10, Ist 12, Differenz 2 reads "Soll 10 → Ist 12 (+2)".
        var text = $"Inventur {inventurNummer}: Soll {SollMenge} → Ist {IstMenge} " +
                   $"({(Differenz > 0 ? "+" : "")}{Differenz}) – {grundLabel}";
        // A blank comment adds nothing. Otherwise it follows trimmed, after a further dash.
        if (!string.IsNullOrWhiteSpace(Kommentar))
            text += " – " + Kommentar.Trim();
        return text;
    }
}
