/*
 * Twelve XPath axes with German names, numbered from zero in the order declared.
 */
namespace BribeRio.SharedModels.Services.ERechnung.En16931.XPath
{
    public enum XpAchse
    {
        /// <summary>
        /// Eltern is zero and therefore the default value of an unset axis.
        /// </summary>
        Eltern,
        Vorfahr,
        VorfahrOderSelbst,
        Vorher,
        GeschwisterVorher,
        Attribut,
        Kind,
        Selbst,
        Nachfahr,
        NachfahrOderSelbst,
        Nachher,
        GeschwisterNachher
    }
}
