/*
 * Keys for the fields of the Euer statement. Values start at 1 and come in bands with gaps: 1–6
 * revenue and income items, 20–26 expense items, 40–43 private and neutral movements, then 90
 * Unclassified followed by special keys up to 100. No member is 0.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum EuerFieldKey
    {
        OperatingRevenueTaxable = 1,

        OperatingRevenueTaxFree = 2,

        ReceivedVat = 3,

        VatRefund = 4,

        OtherOperatingIncome = 5,

        AssetDisposalProceeds = 6,

        GoodsAndMaterials = 20,

        PurchasedServices = 21,

        DeductibleInputVat = 22,

        VatPayments = 23,

        OtherOperatingExpense = 24,

        Depreciation = 25,

        AssetDisposalBookValue = 26,

        PrivateContribution = 40,

        PrivateWithdrawal = 41,

        NeutralTransfer = 42,

        AssetAcquisition = 43,

        Unclassified = 90,
        GewerbesteuerNachzahlung = 91,
        OperatingCarScrapBookValue = 92,
        PrivateAssetDepreciation = 93,
        PrivateAssetOperatingExpense = 94,
        PrivateAssetUseIncome = 95,
        PrivateVehicleUseExpense = 96,
        PrivateVehicleUseIncome = 97,
        TaxRefund = 98,
        StaatlicheZuschuesse = 99,
        AndereStaatlicheZuschuesse = 100,
    }
}
