/*
 * Reflection helpers that turn enum values into their DescriptionAttribute text, build value/text
 * pairs for binding, and find a description by a key. Attributes are read anew on every call, and
 * the member name stands in when no description is set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System;

namespace BribeRio.SharedModels.Enums
{
    public static class EnumHelper
    {
        public static string GetDescriptionFromValue<TEnum>(int value) where TEnum : System.Enum
        {
            // Unboxing the boxed int to TEnum works only when the enum's underlying type is int.
            // An undefined value prints as its number, finds no field, and comes back as that
            // number text.
            var enumValue = (TEnum)(object)value;
            var field = typeof(TEnum).GetField(enumValue.ToString());
            var attributes = field?.GetCustomAttributes(typeof(DescriptionAttribute), false);

            return (attributes?.FirstOrDefault() as DescriptionAttribute)?.Description ?? enumValue.ToString();
        }
        public static string? GetDescriptionFromValue<T>(T enumValue) where T : Enum
        {
            var memberInfo = typeof(T).GetMember(enumValue.ToString());
            if (memberInfo != null)
            {
                // GetMember gives an empty array for text that names no member, such as an
                // undefined value's number. FirstOrDefault then yields null and the value's own
                // text is returned.
                var descriptionAttribute = memberInfo
                    .FirstOrDefault()?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                    .Cast<DescriptionAttribute>()
                    .FirstOrDefault();

                return descriptionAttribute?.Description ?? enumValue.ToString();
            }
            return enumValue.ToString();
        }

        public static ObservableCollection<System.Collections.Generic.KeyValuePair<T, string>> GetAllWithDescriptions<T>() where T : Enum
        {
            // Entries follow Enum.GetValues order, which is sorted by underlying value, not by
            // declaration.
            return new ObservableCollection<System.Collections.Generic.KeyValuePair<T, string>>(
                from e in Enum.GetValues(typeof(T)).Cast<T>()
                select new System.Collections.Generic.KeyValuePair<T, string>(e, GetDescriptionFromValue(e)));
        }
        public static string? GetDescriptionFromKey<TEnum>(string key) where TEnum : Enum
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;
            // Members are tried in declaration order and the first hit returns. The fallback
            // accepts the key anywhere in a description, so a short key like "E" can match an
            // earlier member before a later member's exact bracket match.
            foreach (var name in Enum.GetNames(typeof(TEnum)))
            {
                var field = typeof(TEnum).GetField(name);
                var attr = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
                var description = attr?.Description ?? name;
                // Schlüssel in Klammern der Beschreibung suchen
                var open = description.IndexOf('(');
                var close = description.IndexOf(')');
                // Only the first '(' and the first ')' count. Example: the description "Euro
                // (EUR)" with key "eur" gives the inner text "EUR" and returns "Euro (EUR)".
                if (open >= 0 && close > open)
                {
                    var inner = description.Substring(open + 1, close - open - 1);
                    if (string.Equals(inner, key, StringComparison.OrdinalIgnoreCase))
                        return description;
                }

                // Fallback: Name gleich dem Schlüssel oder Schlüssel direkt im Description-Text
                if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase) ||
                    description.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return description;
            }
            return null;
        }
    }
}
