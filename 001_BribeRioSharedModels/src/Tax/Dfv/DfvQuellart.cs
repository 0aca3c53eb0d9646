/*
 * The source of the figures: own entry (0) or individual returns (1).
 */
namespace BribeRio.SharedModels.Tax.Dfv;

public enum DfvQuellart
{
    Eigeneingabe,
    EinzelneVoranmeldungen = 1
}
