/*
 * Enumerates how the company selection can end, from a chosen company through cases without one to
 * cancellation.
 */
namespace BribeRio.Database.Firmenwahl;

/// <summary>Wie die Firmenwahl ausging.</summary>
public enum FirmenwahlAusgang
{
    Gewaehlt,
    KeineFirma,
    KeineAktiveMitgliedschaft,
    KeineAndere,
    FrageNoetig,
    Abgebrochen,
}
