
namespace BribeRio.SharedModels.Calculation
{
    public class TaxBreakdownItem
    {

    }
}
