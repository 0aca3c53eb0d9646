using BribeRio.SharedModels.Buchhaltung;
using BribeRio.SharedModels.Bundle.Buchhaltung;

namespace BribeRio.SharedModels.Buchhaltung.Datev;

/// <summary>
/// Ein fertig serialisierter DATEV-Stapel auf dem Weg zum Laender-Worker. Genau das, was der Client
/// (MAUI) erzeugt — weder Klient noch Anfrage-IDs kennt der Laender-Worker, siehe
/// <see cref="IDatevStapelBuilder"/>. Der Server nimmt einen solchen Auftrag an, ergaenzt <c>KlientId</c>
/// und die Anfrage und reicht ihn an den Bundle-Client durch.
/// </summary>
public sealed record DatevStapelAuftrag
{
    public Guid AnfrageId { get; init; }
    public DateTime Von { get; init; }
    public DateTime Bis { get; init; }
    public string Sachkontenrahmen { get; init; } = "";
    public string BeraterNr { get; init; } = "";
    public string MandantNr { get; init; } = "";
    public DateTime WirtschaftsjahrBeginn { get; init; }
    public byte Sachkontenlaenge { get; init; }
    public bool Festschreibung { get; init; }

    /// <summary>Codepage, in der <see cref="DateiInhalt"/> zu interpretieren ist: <c>ISO-8859-1</c> bzw. <c>UTF-8</c>.</summary>
    public string DateiEncoding { get; init; } = "";

    public string Dateiname { get; init; } = "";

    /// <summary>Die fertige <c>EXTF_…csv</c>.</summary>
    public byte[] DateiInhalt { get; init; } = [];
    public string DateiSha256 { get; init; } = "";
    public int ZeilenAnzahl { get; init; }
    public decimal UmsatzSumme { get; init; }

    /// <summary>Version der Mapping-Regeln, die fuer <see cref="Belege"/> galten.</summary>
    public int RegelVersion { get; init; }

    /// <summary>Name des exportierenden Benutzers, fuer den Steuerberater nachvollziehbar.</summary>
    public string BenutzerName { get; init; } = "";

    public IReadOnlyList<DatevStapelBeleg> Belege { get; init; } = [];
}

/// <summary>
/// Ergebnis der Stapel-Annahme. Genau eine der beiden Aussagen ist wahr:
/// <list type="bullet">
///   <item><description>Angelegt: <see cref="StapelId"/> gesetzt, <see cref="Konflikte"/> leer.</description></item>
///   <item><description>Konflikt: die <see cref="Konflikte"/> sind bereits als exportiert gemeldet (Doppel-Export); es wurde nichts angelegt.</description></item>
/// </list>
/// </summary>
public sealed record DatevStapelAnlage(int? StapelId, IReadOnlyList<int> Konflikte)
{
    /// <summary>
    /// <c>true</c> genau dann, wenn der Stapel entstanden ist.
    /// </summary>
    public bool IstAngelegt => StapelId.HasValue && Konflikte.Count == 0;

    /// <summary>
    /// A successful result always carries an empty conflict list, so IstAngelegt is true whenever
    /// the id was set this way.
    /// </summary>
    public static DatevStapelAnlage Angelegt(int stapelId) => new(stapelId, []);

    /// <summary>
    /// StapelId stays null, so IstAngelegt is false even when the list passed in is empty.
    /// </summary>
    public static DatevStapelAnlage Konflikt(IReadOnlyList<int> belege) => new(null, belege);
}

/// <summary>
/// Belegfeld eines DATEV-Buchungsstapel-Datensatzes: nur <c>[A-Za-z0-9$%&amp;*+/-_]</c>,
/// hoechstens <see cref="MaxLaenge"/> Zeichen.
/// </summary>
public static class DatevBelegfeld
{
    /// <summary>Hoechstlaenge des Feldes.</summary>
    public const int MaxLaenge = 36;

    /// <summary>
    /// Only ASCII letters and digits count, and char.IsAsciiDigit rejects other Unicode digits. The
    /// hyphen is a single allowed character, not a range.
    /// </summary>
    public static bool IstErlaubt(char c) => char.IsAsciiDigit(c) || c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or '$' or '%' or '&' or '*' or '+' or '-' or '/';

    /// <summary>Nicht leer, nicht zu lang und nur aus erlaubten Zeichen.</summary>
    public static bool IstGueltig(string? wert) => !string.IsNullOrEmpty(wert) && wert.Length <= MaxLaenge && wert.All(IstErlaubt);

    /// <summary>
    /// Bildet aus einem beliebigen Text einen Belegfeld-Wert: Umlaute und ß werden umschrieben,
    /// unzulaessige Zeichen entfallen, und an ihrer Stelle steht ein Bindestrich.
    /// </summary>
    public static string Bilde(string? original)
    {
        var quelle = (original ?? "").Trim();
        var ziel = new System.Text.StringBuilder(quelle.Length + 4);
        var trenner = false; // ein Zeichen entfiel — vor dem naechsten steht ein Bindestrich

        foreach (var c in quelle)
        {
            var erlaubt = c switch
            {
                'ä' => "ae",
                'ö' => "oe",
                'ü' => "ue",
                'Ä' => "Ae",
                'Ö' => "Oe",
                'Ü' => "Ue",
                'ß' => "ss",
                _ => null
            } ?? (IstErlaubt(c) ? c.ToString() : null);
            // A dropped character only marks a gap. A run of dropped characters yields one hyphen,
            // and none appears at the start or end.
            if (erlaubt is null)
            {
                trenner = true;
                continue;
            }

            // The length check keeps a hyphen off the front. For example, " Rg. Nr 12/ä " becomes
            // "Rg-Nr-12/ae".
            if (trenner && ziel.Length > 0) ziel.Append('-');
            trenner = false;
            ziel.Append(erlaubt);
        }

        // The result is not shortened to MaxLaenge and is empty when no character is allowed, so
        // IstGueltig can still reject it.
        return ziel.ToString();
    }
}
