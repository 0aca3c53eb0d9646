using System;
using System.Collections.Generic;
using System.Linq;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der hinterlegte Regelstand – die Literaturstände, gegen die unsere AfA- und
/// Berichtsfeldentscheidungen belegt sind.
///
/// <para>
/// Ein einziger Regelstand ist hinterlegt. Was keine amtliche Fundstelle belegt, bleibt in
/// <c>Rechtsstand</c> offen.
/// </para>
/// </summary>
public static class EuerRegelstand
{
    /// <summary>Letzte zulässige Periode des Regelstands (31.12.2026).</summary>
    private static readonly DateTime Horizont2026 = new(2026, 12, 31);

    /// <summary>
    /// Die geführte Kennung. Ihre Regelwerke sind <see cref="AfaRegelwerk.AusAuftrag"/> und
    /// <see cref="ZuflussRegelwerk.AusAuftrag"/>.
    /// </summary>
    public const string Aktuell = "EUER_DE_2026";

    /// <summary>
    /// Exactly one entry exists; a version not listed here makes both Gegenprobe and the disclaimer
    /// report it as not registered.
    /// </summary>
    private static readonly IReadOnlyList<EuerRegelstandInfo> Registratur =
        new List<EuerRegelstandInfo>
        {
            new()
            {
                // Fuer matches this id case-insensitively after trimming, so renaming it breaks
                // every statement frozen under the old id.
                Version = Aktuell,
                Rechtsstand = "Regelstand aus Auftrag vom 26.08.2026; keine amtliche Fundstelle belegt (siehe docs/tax/euer/euer-rechtsmatrix-2026.md)",
                GiltFuerPeriodenBis = Horizont2026,
                AfaEinstieg = AfaRegelwerk.AusAuftrag(),
                ZuflussEinstieg = ZuflussRegelwerk.AusAuftrag(),
            },
        }.AsReadOnly();

    public static IReadOnlyList<EuerRegelstandInfo> Alle => Registratur;

    /// <summary>Ermittelt den Regelstand unter einer Kennung – ohne Rücksicht auf Groß/Klein.</summary>
    public static EuerRegelstandInfo? Fuer(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }
        var gesucht = version.Trim();
        // If ids differ only in case, the first listed entry wins.
        return Registratur.FirstOrDefault(r =>
            string.Equals(r.Version, gesucht, StringComparison.OrdinalIgnoreCase));
    }
}
