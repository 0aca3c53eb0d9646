using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Mahnwesen;

public static class MahnVersandKanal
{
    public const string Email = "email";
    public const string Post = "post";
    public const string Vermerkt = "vermerkt";

    public static bool IstBekannt(string kanal) =>
        kanal == Email || kanal == Post || kanal == Vermerkt;
}

/// <summary>
/// Eine Zeile eines Buchungslaufs: die Mahnung, ob sie neu angelegt wurde, ob sie
/// abgesichert ist und ob sie doppelt gemeldet wurde.
/// </summary>
public sealed record MahnVersandEintrag(
    MahnungModel Zeile,
    bool NeuAngelegt,
    bool Abgesichert = true,
    bool Doppelt = false);

/// <summary>
/// Das Schild im Notiz-Feld, das der Buchungslauf am Datensatz hinterlässt.
///
/// Eine Zeile ohne eigene Mahnbeleg-Nummer gehört zu einem Beleg, wenn ihre Notiz
/// dessen Schild enthält.
/// </summary>
public static class MahnRegisterMarke
{
    /// <summary>
    /// The closing parenthesis keeps matches exact: "(Mahnbeleg 12)" is not contained in
    /// "(Mahnbeleg 123)". Invariant culture keeps the digits free of culture-specific formatting.
    /// </summary>
    public static string Teil(int mahnbelegId) => "(Mahnbeleg " + mahnbelegId.ToString(CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// Example: level 0 gives "Zahlungserinnerung (Mahnbeleg 7)" and level 2 gives "Mahnung
    /// (Mahnbeleg 7)". Both contain the tag, so GehoertZu finds either.
    /// </summary>
    public static string Notiz(int mahnbelegId, int stufe) =>
        (stufe <= 0 ? "Zahlungserinnerung " : "Mahnung ") + Teil(mahnbelegId);

    /// <summary>
    /// A row with its own voucher number belongs only through that number. The note is searched
    /// only when MahnbelegId is null, and an id of zero or below never matches.
    /// </summary>
    public static bool GehoertZu(MahnungModel? zeile, int mahnbelegId) =>
        zeile is not null
        && mahnbelegId > 0
        && (zeile.MahnbelegId == mahnbelegId
            || (zeile.MahnbelegId is null
                && (zeile.Notiz ?? string.Empty).Contains(Teil(mahnbelegId), System.StringComparison.Ordinal)));
}

public static class MahnVersandReservierungStatus
{
    public const string Reserviert = "Reserviert";
    public const string Versendet = "Versendet";
    public const string Freigegeben = "Freigegeben";

    public static bool IstBekannt(string status) =>
        status == Reserviert || status == Versendet || status == Freigegeben;
}

/// <summary>
/// Email and Post use the same strings as in MahnVersandKanal, and AusKanal depends on that when it
/// compares a channel against Email.
/// </summary>
public static class MahnVersandReservierungZweck
{
    public const string Email = "email";
    public const string Post = "post";
    public const string Storno = "storno";

    public static bool IstBekannt(string zweck) =>
        zweck == Email || zweck == Post || zweck == Storno;

    /// <summary>
    /// Der Zweck zu einem Versandkanal: E-Mail bleibt E-Mail, jeder andere Wert wird Post.
    /// </summary>
    public static string AusKanal(string? kanal) =>
        kanal == Email
            ? Email
            : Post;
}
