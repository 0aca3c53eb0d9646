/*
 * VAT return filing period and its draft or submitted state.
 */
namespace BribeRio.SharedModels
{
    public enum UStVAZeitraum
    {
        Monatlich = 0,
        Vierteljaehrlich = 1
    }

    public enum UStVAStatus
    {
        Entwurf = 0,
        Eingereicht = 1
    }
}
