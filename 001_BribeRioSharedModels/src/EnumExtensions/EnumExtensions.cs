/*
 * Converts between enum values and their display text. GetDescription reads a member's
 * DescriptionAttribute, falls back to the member name, and caches the text per value, while
 * GetEnumValueByDescription goes the other way by scanning the enum's fields.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Reflection;

namespace BribeRio.SharedModels.EnumExtensions
{
    public static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<Enum, string> Beschreibungen = new();

        public static string GetDescription(this Enum value)
        {
            if (value == null)
            {
                return Beschreibe(value);
            }

            // On concurrent first calls for one value, GetOrAdd may run Beschreibe more than once,
            // but it stores only one result.
            return Beschreibungen.GetOrAdd(value, Beschreibe);
        }

        private static string Beschreibe(Enum value)
        {
            // Finds the field named by value.ToString(), so Color.Red looks up the field "Red".
            var attribute = (DescriptionAttribute?)Attribute.GetCustomAttribute(
                value.GetType().GetField(value.ToString())!,
                typeof(DescriptionAttribute));

            return attribute != null ? attribute.Description : value.ToString();
        }

        public static T GetEnumValueByDescription<T>(string description) where T : Enum
        {
            Type type = typeof(T);

            // The constraint still admits System.Enum itself, which is not an enum type, and this
            // check rejects it.
            if (!type.IsEnum)
            {
                throw new ArgumentException(type.FullName + " is not an enum type");
            }

            foreach (var field in type.GetFields())
            {
                var attribute = field.GetCustomAttribute<DescriptionAttribute>();

                // A described member matches only by its description and never by its name.
                if (attribute != null)
                {
                    if (attribute.Description.Equals(description, StringComparison.OrdinalIgnoreCase))
                    {
                        return (T)field.GetValue(null)!;
                    }
                }
                else if (field.Name.Equals(description, StringComparison.OrdinalIgnoreCase))
                {
                    return (T)field.GetValue(null)!;
                }
            }

            // Any text that matches no member ends here, null included.
            throw new ArgumentException("Enum value with description '" + description + "' not found");
        }
    }
}
