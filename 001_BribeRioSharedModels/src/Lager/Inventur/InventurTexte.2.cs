using System;
using System.ComponentModel;
using System.Reflection;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur
{
    /// <summary>
    /// Die <i>allgemeinen</i> Bezeichnungen der Inventur an einer Stelle, damit
    /// nicht jeder Bearbeiter eine eigene Bezeichnungsliste führt (W-1dx).
    /// </summary>
    public static class InventurTexte
    {
        /// <summary>Die Bezeichnung eines Grundes aus seiner Beschreibung am Enum.</summary>
        public static string GrundLabel(InventurAbweichungsGrund grund) => Beschreibung(grund);

        /// <summary>Die Bezeichnung des Lebenszyklusorts einer Inventur.</summary>
        public static string StatusLabel(InventurStatus status) => Beschreibung(status);

        /// <summary>
        /// Die Bezeichnung der Art einer Inventur (W-1ee).
        /// </summary>
        public static string TypLabel(InventurTyp typ) => Beschreibung(typ);

        /// <summary>
        /// An enum member without a DescriptionAttribute, or a value with no matching field such as
        /// an undefined number or a combination, falls back to ToString, so a label is never null.
        /// </summary>
        private static string Beschreibung<TEnum>(TEnum wert) where TEnum : struct, Enum
        {
            // GetField looks up the member by its name; ToString of an undefined value yields
            // digits, which match no field, so feld is null.
            var feld = typeof(TEnum).GetField(wert.ToString());
            return feld?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? wert.ToString();
        }
    }
}
