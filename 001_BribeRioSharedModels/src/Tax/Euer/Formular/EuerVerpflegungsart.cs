/*
 * Two catering kinds; Arbeitnehmer, with value zero, is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular
{
    public enum EuerVerpflegungsart
    {
        Arbeitnehmer,
        Unternehmer
    }
}
