/*
 * Action on an OSS return, from creating the CSV to recording the payment.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssMeldungsAktion
    {
        CsvErzeugen = 0,

        BopOeffnen = 1,

        ExportValidieren = 2,

        AlsImBopUebermitteltMarkieren = 3,

        ZahlungErfassen = 4,
    }
}
