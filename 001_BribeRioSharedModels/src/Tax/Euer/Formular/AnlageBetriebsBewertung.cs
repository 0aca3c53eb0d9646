namespace BribeRio.SharedModels.Tax.Euer.Formular;

public enum AnlageBetriebsBewertung
{
    Normal
}
