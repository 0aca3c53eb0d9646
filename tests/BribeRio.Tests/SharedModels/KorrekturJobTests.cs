/*
 * Checks which correction kinds an invoice offers, given the payments already credited to it and
 * whether it is already cancelled.
 */
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Services;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class KorrekturJobTests
{
    [Fact]
    public void KorrekturartRegeln_ErmittleVerfuegbareArten_StornoNurOhneZahlungUndNieNachStorno()
    {
        // With no payments and no cancellation every kind is offered.
        Assert.All(KorrekturartRegeln.ErmittleVerfuegbareArten(KorrekturAusgangslage.Unbelastet), a => Assert.True(a.IstVerfuegbar));

        // With 500 credited, exactly the two cancelling kinds are blocked, both for
        // ZahlungBereitsAngerechnet.
        var bezahlt = KorrekturartRegeln.ErmittleVerfuegbareArten(new KorrekturAusgangslage(500m, false)).Where(a => !a.IstVerfuegbar);
        Assert.Equal(new[] { (Korrekturart.VollstaendigStornieren, KorrekturartSperrgrund.ZahlungBereitsAngerechnet), (Korrekturart.StornierenUndNeuErstellen, KorrekturartSperrgrund.ZahlungBereitsAngerechnet) },
            bezahlt.Select(a => (a.Art, a.Sperrgrund)));

        // An already cancelled invoice blocks every kind, even with no payment.
        Assert.All(KorrekturartRegeln.ErmittleVerfuegbareArten(new KorrekturAusgangslage(0m, true)), a => Assert.Equal(KorrekturartSperrgrund.RechnungBereitsStorniert, a.Sperrgrund));
    }
}
