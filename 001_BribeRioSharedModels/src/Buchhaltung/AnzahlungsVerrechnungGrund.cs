/*
 * Reasons a down-payment offset did not apply; Keiner means none.
 */
namespace BribeRio.SharedModels.Buchhaltung;

public enum AnzahlungsVerrechnungGrund
{
    Keiner,
    KeineSchlussrechnung,
    BelegNichtWirksam,
    NichtsOffen,
    KeineBezahlteAnzahlung,
    NichtsZuDecken,
}
