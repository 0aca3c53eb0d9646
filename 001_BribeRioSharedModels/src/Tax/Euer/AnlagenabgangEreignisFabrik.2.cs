/*
 * Turns a fixed asset's disposal into at most two EÜR tax events, both dated on the disposal day.
 * The proceeds become a cash inflow, and the residual book value becomes a non-cash deduction. The
 * AfaAnlagegut overload first computes the disposal with AnlagenabgangRechner.Lage and then
 * delegates. Events are produced only when the disposal date lies inside the range.
 */
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.SharedModels.Tax.Euer;

/// <summary>
/// Übersetzt den Abgang eines Anlagegutes in Steuerereignisse: den Erlös und den
/// Restbuchwert, jeweils am Abgangsdatum.
/// </summary>
public static class AnlagenabgangEreignisFabrik
{
    /// <summary>
    /// Die Abgangsereignisse eines Gutes im Zeitraum.
    /// </summary>
    public static IReadOnlyList<EuerTaxEvent> FuerZeitraum(
        AfaAnlagegut? gut, DateTime von, DateTime bis) =>
        FuerZeitraum(AnlagenabgangRechner.Lage(gut), von, bis);

    /// <summary>
    /// Die Ereignisse eines Abgangs, wenn sein Datum im Zeitraum liegt: der Erlös als Zufluss,
    /// der Restbuchwert als unbare Ausbuchung.
    /// </summary>
    public static IReadOnlyList<EuerTaxEvent> FuerZeitraum(Anlagenabgang? abgang, DateTime von, DateTime bis)
    {
        // Compares dates only, ignoring time, with both ends of the range inclusive. A null
        // disposal or a reversed range yields no events.
        if (abgang is null || von.Date > bis.Date
            || abgang.AbgangDatum.Date < von.Date || abgang.AbgangDatum.Date > bis.Date)
        {
            return Array.Empty<EuerTaxEvent>();
        }

        var ereignisse = new List<EuerTaxEvent>(capacity: 2);

        // Lage already clamps proceeds to non-negative, so zero proceeds add no event.
        if (abgang.Erloes > 0m)
        {
            ereignisse.Add(new EuerTaxEvent
            {
                Quelle = EuerVorgangQuelle.Beleg,
                QuelleId = abgang.QuellBelegId,
                Nummer = abgang.QuellBelegId,
                Text = abgang.Bezeichnung,
                TaxCashFlowDate = abgang.AbgangDatum,
                Herkunft = ZeitachsenHerkunft.Berechnung,
                Periode = EuerPeriode.AusStichtag(
                    abgang.AbgangDatum, abgang.WirtschaftsjahrBeginnMonat),
                Zahlbetrag = abgang.Erloes,
                Komponenten =
                [
                    new EuerTaxComponent
                    {
                        // Positive proceeds raise the profit.
                        Feld = EuerFieldKey.AssetDisposalProceeds,
                        Betrag = abgang.Erloes,
                        Gewinnwirksam = true,
                        Grundlage = AnlagenabgangRechner.GrundlageErloes
                    }
                ]
            });
        }

        // Example: a residual value of 400 yields one event with Zahlbetrag 0 and a component of
        // -400.
        if (abgang.Restbuchwert > 0m)
        {
            ereignisse.Add(new EuerTaxEvent
            {
                Quelle = EuerVorgangQuelle.Beleg,
                QuelleId = abgang.QuellBelegId,
                Nummer = abgang.QuellBelegId,
                Text = abgang.Bezeichnung,
                TaxCashFlowDate = abgang.AbgangDatum,
                Herkunft = ZeitachsenHerkunft.Berechnung,
                Periode = EuerPeriode.AusStichtag(
                    abgang.AbgangDatum, abgang.WirtschaftsjahrBeginnMonat),
                Zahlbetrag = 0m,
                // Ausbuchung ohne Zahlungsfluss.
                IstUnbar = true,
                Komponenten =
                [
                    new EuerTaxComponent
                    {
                        // The amount is negated so that it lowers the profit.
                        Feld = EuerFieldKey.AssetDisposalBookValue,
                        Betrag = -abgang.Restbuchwert,
                        Gewinnwirksam = true,
                        Grundlage = AnlagenabgangRechner.GrundlageRestbuchwert
                    }
                ]
            });
        }

        // The list holds zero, one or two events, with proceeds before the book value.
        return ereignisse;
    }
}
