/*
 * VAT assignment of an asset: none, full, or the business share only; numbered from 1.
 */
namespace BribeRio.SharedModels.Tax.Euer;

public enum AnlageUmsatzsteuerZuordnung
{
    Keine = 1,
    Vollstaendig,
    NurBetrieblicherAnteil
}
