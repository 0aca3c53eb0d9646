/*
 * Lists eight results of checking a payment-kind name, with Ok last.
 */
namespace BribeRio.SharedModels.Zahlungsarten
{
    public enum ZahlungsartNamePruefung
    {
        Leer,
        ZuLang,
        Steuerzeichen,
        Gesperrt,
        FertigAnderswo,
        IstAusgeblendet,
        GibtEsSchon,
        Ok
    }
}
