namespace BribeRio.SharedModels.Lager.Inventur;

/// <summary>
/// Vorführungs-Zählgeräte: Zugang, Schlüssel, Firmenkonto und Grenzen einer
/// Vorführung.
/// </summary>
public static class VorfuehrZaehlZugang
{
    /// <summary>Der Kopf, der den Schlüssel des Zugangs trägt.</summary>
    public const string Kopf = "X-BribeRio-Vorfuehrung";

    /// <summary>Der Pfad der Anmeldung eines Vorführungs-Zählgeräts.</summary>
    public const string AnmeldePfad = "api/vorfuehrung/zaehlgeraet";

    /// <summary>
    /// Die Basis der Firmenkonten einer Vorführung: je Zugang ein eigenes
    /// oberhalb dieser Nummer.
    /// </summary>
    public const int FirmaBasis = 2_000_000_000;

    /// <summary>
    /// Die Länge des Schlüssels in Zeichen: 43, das URL-sichere Base64 von
    /// 32 Byte ohne Auffülle.
    /// </summary>
    public const int SchluesselLaenge = 43;

    /// <summary>Die Grenze je Zugang und Tag.</summary>
    public const int NeueJeTagDeckel = 2000;

    /// <summary>Die höchste Zahl an Zählbögen einer Vorführung.</summary>
    public const int MaxZaehlboegen = 50;

    /// <summary>Die höchste Zahl an Zählbogen-Positionen einer Vorführung.</summary>
    public const int MaxPositionen = 5000;

    /// <summary>
    /// Der Grund, warum eine Entgegennahme am Deckel endet, oder null, solange
    /// sie unter ihm bleibt.
    /// </summary>
    public static string? DeckelGrund(int zaehlboegen, int positionen)
    {
        // The checks run in order, so when both limits are exceeded only the sheet message comes
        // back. Exactly the maximum still passes.
        if (zaehlboegen > MaxZaehlboegen)
            return $"Die Vorführung ist auf {MaxZaehlboegen} Zählbögen begrenzt.";

        if (positionen > MaxPositionen)
            return $"Die Vorführung ist auf {MaxPositionen} Zählbogen-Positionen begrenzt.";

        return null;
    }

    /// <summary>
    /// Ein frischer Schlüssel: das URL-sichere Base64 von 32 Byte, ohne die
    /// Auffülle.
    /// </summary>
    public static string NeuerSchluessel() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Passt die Form des Schlüssels: genau 43 Zeichen, nur <c>[A-Za-z0-9_-]</c>.
    /// </summary>
    public static bool IstGueltig(string? schluessel)
    {
        // 32 bytes give 44 Base64 characters ending in one '='; trimmed, 43 remain.
        if (schluessel is null || schluessel.Length != SchluesselLaenge)
            return false;

        foreach (var c in schluessel)
        {
            // IsAsciiLetterOrDigit rejects non-ASCII letters, which keeps the ASCII encoding in
            // Fingerabdruck lossless.
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                return false;
        }

        return true;
    }

    /// <summary>
    /// Der Fingerabdruck des Schlüssels: SHA-256 als 64 Zeichen Großbuchstaben-Hex.
    /// null, wenn <paramref name="schluessel"/> nicht gültig ist.
    /// </summary>
    public static string? Fingerabdruck(string? schluessel)
    {
        if (!IstGueltig(schluessel))
            return null;

        // IstGueltig has already ruled out null and non-ASCII characters here.
        var rohdaten = System.Text.Encoding.ASCII.GetBytes(schluessel!);
        var hash = System.Security.Cryptography.SHA256.HashData(rohdaten);
        // ToHexString gives uppercase hex, and 32 hash bytes make 64 characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Das Firmenkonto des Zugangs: <see cref="FirmaBasis"/> plus die Nummer des Zugangs.
    /// </summary>
    public static int FirmaId(int zugangId)
    {
        // The upper bound keeps the sum within int: the largest zugangId is 147,483,647, which
        // gives exactly int.MaxValue. Zero and below are refused, so FirmaBasis itself never
        // becomes a company, which matches the strict > in IstVorfuehrFirma.
        if (zugangId <= 0 || zugangId > int.MaxValue - FirmaBasis)
            throw new ArgumentOutOfRangeException(nameof(zugangId));

        return FirmaBasis + zugangId;
    }

    /// <summary>Gehört das Firmenkonto einem Zugang einer Vorführung?</summary>
    public static bool IstVorfuehrFirma(int firmaId) => firmaId > FirmaBasis;

    /// <summary>Die Frist, nach der ein stiller Zugang abläuft.</summary>
    public static readonly TimeSpan Lebensdauer = TimeSpan.FromDays(30);

    /// <summary>
    /// Ist der Zugang abgelaufen? <paramref name="jetztUtc"/> wird geliefert.
    /// </summary>
    public static bool Abgelaufen(DateTime letzterKontaktUtc, DateTime jetztUtc) =>
        jetztUtc - letzterKontaktUtc > Lebensdauer;
}
