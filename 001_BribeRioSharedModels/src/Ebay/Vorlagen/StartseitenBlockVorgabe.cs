
/*
 * Declares the model class for a preset block of the template start page.
 */
namespace BribeRio.SharedModels.Ebay.Vorlagen
{
    public class StartseitenBlockVorgabe
    {

    }
}
