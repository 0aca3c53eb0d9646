/*
 * Checks the monthly document quota lock, the per-tariff limits, the month a document is checked
 * against, license key status order, and tariff feature and MCP request limits. The lock keeps a
 * tariff per firm set by TarifMelden. The quota tests use unusual firm ids and call Vergessen in
 * finally so that state does not reach other tests.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Licensing;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class LicensingTests
{
    /// <summary>
    /// Fixed "now" of 15 March 2026, so the checked month is March.
    /// </summary>
    private static readonly DateTime Jetzt = new(2026, 3, 15);

    private static Dokument Rechnung(DateTime datum, string? status = null) =>
        new() { DokumentTyp = "Rechnung", Datum = datum, DokumentStatus = status };

    [Fact]
    public async Task BelegKontingentSperre_SperrtDenBelegAufDerDecke()
    {
        const int firma = 900101;
        BelegKontingentSperre.TarifMelden(firma, "Rechnung");
        try
        {
            // Basis: 100 je Monat; 99 vorhandene lassen den 100. durch, 100 sperren den 101.
            await BelegKontingentSperre.PruefeAsync(firma, Rechnung(Jetzt), (_, _) => Task.FromResult(99), Jetzt);
            var fehler = await Assert.ThrowsAsync<BelegKontingentErreichtException>(() =>
                BelegKontingentSperre.PruefeAsync(firma, Rechnung(Jetzt), (von, bis) =>
                {
                    // The count callback is asked for the whole month, 1 March up to 1 April.
                    Assert.Equal((new DateTime(2026, 3, 1), new DateTime(2026, 4, 1)), (von, bis));
                    return Task.FromResult(100);
                }, Jetzt));
            // The exception carries the quota state, including the limit of 100.
            Assert.Equal(100, fehler.Stand.Grenze);
        }
        finally
        {
            BelegKontingentSperre.Vergessen(firma);
        }
    }

    [Fact]
    public async Task BelegKontingentSperre_EntwurfUndUnbegrenzterTarifZaehlenNicht()
    {
        const int firma = 900102;
        var gezaehlt = 0;
        // The counter returns int.MaxValue, so any call would block; gezaehlt staying 0 proves
        // neither the draft nor the Enterprise tariff asks for a count.
        Func<DateTime, DateTime, Task<int>> zaehle = (_, _) => { gezaehlt++; return Task.FromResult(int.MaxValue); };
        BelegKontingentSperre.TarifMelden(firma, "Rechnung");
        try
        {
            await BelegKontingentSperre.PruefeAsync(firma, Rechnung(Jetzt, "Entwurf"), zaehle, Jetzt);
            BelegKontingentSperre.TarifMelden(firma, "Enterprise");
            await BelegKontingentSperre.PruefeAsync(firma, Rechnung(Jetzt), zaehle, Jetzt);
            Assert.Equal(0, gezaehlt);
        }
        finally
        {
            BelegKontingentSperre.Vergessen(firma);
        }
    }

    [Theory]
    [InlineData("Rechnung", BelegKontingent.Basis)]
    [InlineData(" standard ", BelegKontingent.Starter)]
    [InlineData("PROFESSIONAL", BelegKontingent.Professional)]
    [InlineData("Enterprise", null)]
    public void BelegKontingent_JeMonat_GrenzeDesTarifs(string tarif, int? grenze) =>
        Assert.Equal(grenze, BelegKontingent.JeMonat(tarif));

    [Fact]
    public void BelegKontingent_PruefMonat_FruehereMonateZaehlenNicht()
    {
        // With no document date the current month applies; a future date is checked in its own
        // month; a date in an earlier month gives null, so it is not counted.
        Assert.Equal((new DateTime(2026, 3, 1), new DateTime(2026, 4, 1)), BelegKontingent.PruefMonat(default, Jetzt));
        Assert.Equal((new DateTime(2027, 1, 1), new DateTime(2027, 2, 1)), BelegKontingent.PruefMonat(new DateTime(2027, 1, 31), Jetzt));
        Assert.Null(BelegKontingent.PruefMonat(new DateTime(2026, 2, 28), Jetzt));
    }

    [Fact]
    public void LicenseKeyStatusEvaluator_ErsterTrefferGewinnt()
    {
        // The first matching rule wins: not found comes before revoked, and revoked before not
        // activated.
        Assert.Equal(LicenseKeyStatusEvaluator.NotFound, LicenseKeyStatusEvaluator.Evaluate(false, true, false, null, Jetzt));
        Assert.Equal(LicenseKeyStatusEvaluator.Revoked, LicenseKeyStatusEvaluator.Evaluate(true, true, false, Jetzt.AddDays(-1), Jetzt));
        Assert.Equal(LicenseKeyStatusEvaluator.NotActivated, LicenseKeyStatusEvaluator.Evaluate(true, false, false, null, Jetzt));
        // An expiry one tick before now counts as expired, while an expiry exactly at now is still
        // valid.
        Assert.Equal(LicenseKeyStatusEvaluator.Expired, LicenseKeyStatusEvaluator.Evaluate(true, false, true, Jetzt.AddTicks(-1), Jetzt));
        Assert.Equal(LicenseKeyStatusEvaluator.Valid, LicenseKeyStatusEvaluator.Evaluate(true, false, true, Jetzt, Jetzt));
    }

    [Fact]
    public void TarifStufen_KleinsterTarifMit_NenntDenNaechstenTarif()
    {
        Assert.Equal("Standard", TarifStufen.KleinsterTarifMit(PaketFunktion.Einkauf));
        // Rechnungen yields null, unlike Einkauf, which names "Standard".
        Assert.Null(TarifStufen.KleinsterTarifMit(PaketFunktion.Rechnungen));
    }

    [Theory]
    [InlineData("Trial", 50)]
    [InlineData("Standard", 200)]
    [InlineData("Professional", 1000)]
    [InlineData("enterprise", McpTarifgrenzen.EnterpriseMinimum)]
    [InlineData("Unbekannt", 0)]
    public void McpTarifgrenzen_AnfragenJeMonat(string tarif, int grenze) =>
        Assert.Equal(grenze, McpTarifgrenzen.Fuer(tarif));
}
