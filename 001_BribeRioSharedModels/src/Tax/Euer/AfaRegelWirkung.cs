/*
 * Effect of an Afa rule. No member is 0, so an unassigned field holds an unnamed value.
 */
namespace BribeRio.SharedModels.Tax.Euer
{
    public enum AfaRegelWirkung
    {
        VerschiebtNurZeitlich = 1,

        SchaltetDieBehandlungUm = 2,
    }
}
