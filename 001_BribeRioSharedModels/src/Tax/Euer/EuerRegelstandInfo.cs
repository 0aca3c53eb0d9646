using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Der Regelstand einer EÜR-Fassung: die benannte Kennung mit ihren zur Laufzeit hinterlegten
/// Regelwerten.
/// </summary>
public sealed class EuerRegelstandInfo
{
    /// <summary>
    /// Das AfA-Regelwerk dieses Regelstands, auf <see cref="GiltFuerPeriodenBis"/> beschnitten.
    /// </summary>
    public AfaRegelwerk Afa
    {
        // Computed once and cached; later changes to the inputs would not be reflected, which is
        // fine only because both are init-only.
        get => _afa ?? (_afa = (AfaEinstieg ?? Leer).BisHorizont(GiltFuerPeriodenBis));
    }

    /// <summary>
    /// Das Zufluss-Regelwerk dieses Regelstands, auf <see cref="GiltFuerPeriodenBis"/> beschnitten.
    /// </summary>
    public AfaRegelwerk Zufluss
    {
        get => _zufluss ?? (_zufluss = (ZuflussEinstieg ?? Leer).BisHorizont(GiltFuerPeriodenBis));
    }

    private AfaRegelwerk? _afa;
    private AfaRegelwerk? _zufluss;
    private static readonly AfaRegelwerk Leer = new(Array.Empty<AfaRegel>());

    private string? _fingerabdruck;
    /// <summary>
    /// Fingerabdruck: SHA256 über Kennung, Rechtsstand, Zeitgrenze und die Fingerabdrücke
    /// der beiden Regelwerke.
    /// </summary>
    public string Fingerabdruck => _fingerabdruck ?? (_fingerabdruck = BildeFingerabdruck());

    /// <summary>
    /// Changing the field order, separator, date format or escaping changes every fingerprint, so
    /// existing frozen statements would be reported as rule drift.
    /// </summary>
    private string BildeFingerabdruck()
    {
        const string trenner = "\n";
        var eintraege = new[]
        {
            "version=" + Entschaerft(Version),
            "rechtsstand=" + Entschaerft(Rechtsstand),
            "bis=" + GiltFuerPeriodenBis.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "afa=" + (Afa?.Fingerabdruck ?? string.Empty),
            "zufluss=" + (Zufluss?.Fingerabdruck ?? string.Empty),
        };
        var text = string.Join(trenner, eintraege);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>
    /// Backslash is escaped first so that escaped line breaks cannot collide with a literal
    /// backslash followed by n or r.
    /// </summary>
    private static string Entschaerft(string wert)
        => (wert ?? string.Empty).Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);

    /// <summary>Die benannte Kennung, z. B. <c>EUER_DE_2026</c>.</summary>
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// Die Bezeichnung des Rechtsstands, gegen den die Regelwerte belegt sind.
    /// </summary>
    public string Rechtsstand { get; init; } = string.Empty;

    /// <summary>
    /// Der letzte Tag der Perioden, für die dieser Regelstand gilt.
    /// </summary>
    public DateTime GiltFuerPeriodenBis { get; init; } = DateTime.MaxValue;

    /// <summary>
    /// AfA-Regelwerk dieses Regelstands. Fehlt es, gilt ein leeres Regelwerk.
    /// </summary>
    public AfaRegelwerk AfaEinstieg { get; init; } = Leer;

    /// <summary>
    /// Zufluss-Regelwerk dieses Regelstands. Fehlt es, gilt ein leeres Regelwerk.
    /// </summary>
    public AfaRegelwerk ZuflussEinstieg { get; init; } = Leer;
}
