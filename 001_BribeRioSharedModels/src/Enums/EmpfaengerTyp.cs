/*
 * Defines the kind of delivery destination for a recipient.
 */
namespace BribeRio.SharedModels.Enums
{
    public enum EmpfaengerTyp
    {
        /// <summary>
        /// Adresse is 0 and therefore the default value.
        /// </summary>
        Adresse = 0,
        Packstation = 1,
        Postfiliale = 2,
    }
}
