using System;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der Regelstand-Vorbehalt, der in jeden EÜR-Bericht gehört.
///
/// Er benennt den Regelstand <b>und nichts darüber hinaus</b>. Ob das in der Sache genügt, prüfen
/// Steuerberatung bzw. Finanzverwaltung.
/// </summary>
public static class EuerRegelstandVorbehalt
{
    /// <summary>
    /// Each branch describes a weaker proof: no version, unregistered version, unknown rule sets
    /// used, different rule sets, or a match. Only the last one quotes the fingerprint.
    /// </summary>
    public static string Zeile(string? version, AfaRegelwerk? verwendetesAfa, AfaRegelwerk? verwendetesZufluss)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "Regelstand dieses Berichts: nicht benannt. Unter welchen Regeln diese Zahlen entstanden sind, lässt sich damit nicht nachweisen.";
        }

        var kurz = version!.Trim();
        var info = EuerRegelstand.Fuer(kurz);
        if (info == null)
        {
            return $"Regelstand dieses Berichts: {kurz} ist in diesem Programm nicht hinterlegt. " +
                   "Unter welchen Regeln diese Zahlen entstanden sind, lässt sich damit nicht nachweisen.";
        }

        // Without both rule sets actually used, a registered version still cannot prove which
        // rules produced the numbers.
        if (verwendetesAfa == null || verwendetesZufluss == null)
        {
            return $"Regelstand dieses Berichts: {info.Version}. Womit dieser Bericht tatsächlich gerechnet hat, " +
                   "wurde nicht mitgeteilt; unter welchen Regeln diese Zahlen entstanden sind, lässt sich damit nicht nachweisen.";
        }

        // Die verwendeten Regelwerke werden auf die Zeitgrenze des hinterlegten Regelstands
        // beschnitten und dann mit dessen Regelwerken verglichen.
        var horizont = info.GiltFuerPeriodenBis;
        // The rule sets used are cut back to the registered horizon before comparing, so rules
        // that apply only after that date do not count as a difference.
        var entspricht = verwendetesAfa.BisHorizont(horizont).Fingerabdruck == info.Afa.Fingerabdruck
            && verwendetesZufluss.BisHorizont(horizont).Fingerabdruck == info.Zufluss.Fingerabdruck;

        if (!entspricht)
        {
            return $"Regelstand dieses Berichts: {info.Version} ist hinterlegt, aber dieser Bericht hat mit " +
                   "ANDEREN Regeln gerechnet. Unter welchen Regeln diese Zahlen entstanden sind, lässt sich damit nicht nachweisen.";
        }

        return $"Regelstand dieses Berichts: {info.Version}, Fingerabdruck {info.Fingerabdruck}. Er deckt die hinterlegten " +
               "Regelwerte ab: ändert sich einer von ihnen, ändert sich der Fingerabdruck. " +
               "Den Rechenweg — Verfahren, Zeitanteil und Rundung — deckt er nicht ab.";
    }
}
