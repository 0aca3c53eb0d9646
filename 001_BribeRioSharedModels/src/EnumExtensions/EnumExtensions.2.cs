/*
 * Maps enum values to the display text from their DescriptionAttribute, and maps such text back to
 * a value. GetDescription keeps each value's text in a shared concurrent dictionary and computes
 * it through Beschreibe only on first use. GetEnumValueByDescription walks the enum's fields on
 * every call and does not use that cache.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System;

namespace BribeRio.SharedModels.EnumExtensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The keys are boxed enum values. Enum equality includes the type, so equal numbers from
        /// different enum types get separate entries. No entry is ever removed.
        /// </summary>
        private static readonly ConcurrentDictionary<System.Enum, string> Beschreibungen = new ConcurrentDictionary<System.Enum, string>();

        /// <summary>
        /// Die Beschreibung (<see cref="DescriptionAttribute"/>) eines Enum-Werts; sie wird
        /// je Wert nur einmal ermittelt und dann zwischengespeichert.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            if (value == null)
            {
                return Beschreibe(value);
            }

            return Beschreibungen.GetOrAdd(value, Beschreibe);
        }

        private static string Beschreibe(Enum value)
        {
            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(DescriptionAttribute));
            // Without an attribute the member name is the text, e.g. a member Rot with no
            // description yields "Rot".
            return attribute != null ? attribute.Description : value.ToString();
        }

        public static T GetEnumValueByDescription<T>(string description) where T : Enum
        {
            var enumType = typeof(T);
            if (!enumType.IsEnum)
            {
                throw new ArgumentException($"{enumType.FullName} is not an enum type");
            }

            // A field with a description matches only by that description, and a field without one
            // matches only by its name, both case-insensitively. The first match in declaration
            // order wins, and no match throws ArgumentException.
            foreach (var field in enumType.GetFields())
            {
                if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
                {
                    if (attribute.Description.Equals(description, StringComparison.OrdinalIgnoreCase))
                    {
                        return (T)field.GetValue(null);
                    }
                }
                else if (field.Name.Equals(description, StringComparison.OrdinalIgnoreCase))
                {
                    return (T)field.GetValue(null);
                }
            }

            throw new ArgumentException($"Enum value with description '{description}' not found");
        }
    }
}
