/*
 * Reporting state of an OSS transaction; Offen (0) is the default.
 */
namespace BribeRio.SharedModels.Tax
{
    public enum OssTransactionStatus
    {
        Offen = 0,

        InMeldung = 1,

        Gemeldet = 2,

        Berichtigt = 3,

        Pruefung = 4,
    }
}
