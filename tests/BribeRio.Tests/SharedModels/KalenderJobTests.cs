/*
 * Checks the calendar series calculator and the automation schedule. A weekly series with a
 * weekday mask must stop after its count. A monthly schedule must clamp to each month's end
 * without drifting.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Kalender;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class KalenderJobTests
{
    [Fact]
    public void KalenderSerienRechner_UndAutomatisierung_TermineWochentageUndMonatsende()
    {
        // 2 March 2026 is a Monday, and mask 0b101 gives Mondays and Wednesdays here; MaxAnzahl 3
        // ends the series after 2, 4 and 9 March.
        var serie = new KalenderSerie { Typ = KalenderSerienTyp.Woechentlich, Intervall = 1, WochentageMaske = 0b101, EndeTyp = KalenderSerienEnde.NachAnzahl, MaxAnzahl = 3 };

        var termine = KalenderSerienRechner.Termine(serie, new DateTime(2026, 3, 2, 9, 0, 0), TimeSpan.FromHours(1), new DateTime(2026, 3, 1), new DateTime(2026, 4, 1));

        Assert.Equal(new[] { 2, 4, 9 }, termine.Select(t => t.Day));
        // Starting on 31 January, February clamps to the 28th, but later months return to their
        // own last day (31st, 30th) instead of staying at 28.
        Assert.Equal(new DateTime[] { new(2026, 1, 31), new(2026, 2, 28), new(2026, 3, 31), new(2026, 4, 30) },
            AutomatisierungZeitplanRechner.NaechsteTermine(AutomatisierungIntervall.Monatlich, new DateTime(2026, 1, 31), new DateTime(2026, 1, 1), null, 4));
    }
}
