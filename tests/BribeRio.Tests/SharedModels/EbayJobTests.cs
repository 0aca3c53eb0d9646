/*
 * Tests how the eBay extra positions split the shipping cost across tax rates.
 */
using BribeRio.SharedModels;
using BribeRio.SharedModels.Ebay;
using BribeRio.SharedModels.Ebay.Develop.Selling_Apps.Order_Management;
using Xunit;

namespace BribeRio.Tests.SharedModels;

public class EbayJobTests
{
    [Fact]
    public void EbayZusatzPositionenBuilder_Build_VersandNachWarenwertJeSteuersatz()
    {
        Produkt[] waren = [new() { SelectedAnzahl = 2m, VerkaufspreisBrutto = 50m, UmsatzsteuerProzent = 19m }, new() { SelectedAnzahl = 1m, VerkaufspreisBrutto = 50m, UmsatzsteuerProzent = 7m }];

        // The goods are 2 × 50 = 100 gross at 19 % and 50 at 7 %, 150 in all. The 6 of shipping
        // splits into 6 × 100 / 150 = 4.00 and 6 × 50 / 150 = 2.00, one position per rate in that
        // order.
        var zusatz = EbayZusatzPositionenBuilder.Build(new OrderModel(), 6m, waren, 19m, "DHL Paket");

        Assert.Equal(new[] { (19m, 4.00m), (7m, 2.00m) }, zusatz.Select(p => (p.UmsatzsteuerProzent, p.VerkaufspreisBrutto)));
    }
}
