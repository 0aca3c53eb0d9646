/*
 * Lists how an asset is assigned to business property; Ungeklaert is the default.
 */
namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum AveuerZuordnung
{
    Ungeklaert,
    VollstaendigesBetriebsvermoegen,
    AnteiligerEigentumsanteil
}
