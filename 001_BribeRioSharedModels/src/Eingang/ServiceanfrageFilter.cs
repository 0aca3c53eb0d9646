/*
 * Holds the query parameters for one Serviceanfragen work list, and Validiere checks them before
 * use. Validiere checks the limit, the list type and that every date has UTC Kind, then requires
 * the dates that the chosen list type depends on. List types with no rule below need no date.
 */
namespace BribeRio.SharedModels.Eingang;

/// <summary>
/// Arbeitsvorratsfilter für den Serviceanfragen-Eingang. Die Tagesgrenzen und Stichtage werden
/// vom Aufrufer als UTC-Zeitpunkte gesetzt.
/// </summary>
public sealed class ServiceanfrageFilter
{
    public ServiceanfrageListenart Arbeitsvorrat { get; init; }
    /// <summary>
    /// Defaults to 100, which passes the 1 to 500 range check.
    /// </summary>
    public int Limit { get; init; } = 100;
    public DateTime? HeuteVonUtc { get; init; }
    public DateTime? MorgenVonUtc { get; init; }
    public DateTime? JetztUtc { get; init; }
    public DateTime? ZweiteErinnerungStichtagExklusivUtc { get; init; }
    public DateTime? AbschlussStichtagExklusivUtc { get; init; }

    public void Validiere()
    {
        // The offset is fixed at 0, so only the limit can fail this check.
        EingangRepositoryVertrag.PruefePagination(Limit, 0);
        // Rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(Arbeitsvorrat))
            throw new ArgumentOutOfRangeException(
                nameof(Arbeitsvorrat),
                "Unbekannter Serviceanfrage-Arbeitsvorrat.");

        // Every date is checked whatever the list type, so a non-UTC date that the chosen list
        // does not use still throws.
        EingangRepositoryVertrag.PruefeUtc(HeuteVonUtc, nameof(HeuteVonUtc));
        EingangRepositoryVertrag.PruefeUtc(MorgenVonUtc, nameof(MorgenVonUtc));
        EingangRepositoryVertrag.PruefeUtc(JetztUtc, nameof(JetztUtc));
        EingangRepositoryVertrag.PruefeUtc(
            ZweiteErinnerungStichtagExklusivUtc,
            nameof(ZweiteErinnerungStichtagExklusivUtc));
        EingangRepositoryVertrag.PruefeUtc(
            AbschlussStichtagExklusivUtc,
            nameof(AbschlussStichtagExklusivUtc));

        // Both day bounds must be present and MorgenVonUtc must be strictly later; equal bounds
        // are rejected.
        if (Arbeitsvorrat == ServiceanfrageListenart.HeuteFaellig &&
            (HeuteVonUtc is null || MorgenVonUtc is null || MorgenVonUtc <= HeuteVonUtc))
        {
            throw new ArgumentException(
                "Für heute fällige Anfragen sind gültige UTC-Tagesgrenzen erforderlich.");
        }

        // Each remaining list type needs just its one reference time, and a missing value throws
        // ArgumentException.
        if (Arbeitsvorrat == ServiceanfrageListenart.Ueberfaellig && HeuteVonUtc is null)
            throw new ArgumentException("Für überfällige Anfragen ist der UTC-Tagesbeginn erforderlich.");
        if (Arbeitsvorrat == ServiceanfrageListenart.WiedervorlageFaellig && JetztUtc is null)
            throw new ArgumentException("Für fällige Wiedervorlagen ist der aktuelle UTC-Zeitpunkt erforderlich.");
        if (Arbeitsvorrat == ServiceanfrageListenart.ZweiteErinnerungFaellig &&
            ZweiteErinnerungStichtagExklusivUtc is null)
        {
            throw new ArgumentException("Für die zweite Erinnerung ist ein UTC-Stichtag erforderlich.");
        }

        if (Arbeitsvorrat == ServiceanfrageListenart.AbschlussVorgeschlagen &&
            AbschlussStichtagExklusivUtc is null)
        {
            throw new ArgumentException("Für Abschlussvorschläge ist ein UTC-Stichtag erforderlich.");
        }
    }
}
