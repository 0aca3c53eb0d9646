using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.ComponentModel; // Wichtig für DescriptionAttribute

namespace BribeRio.SharedModels.Enums
{
    /// <summary>
    /// Reads DescriptionAttribute texts of enum members by reflection and falls back to the member
    /// name.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// Holt die Description aus dem Enum basierend auf dem Integer-Wert.
        /// </summary>
        public static string GetDescriptionFromValue<TEnum>(int value) where TEnum : Enum
        {
            // 1. Konvertiere den Integer-Wert in den Enum-Typ
            var enumValue = (TEnum)(object)value;

            // 2. Hole das FieldInfo (das "Metadaten-Feld" im Code)
            FieldInfo? field = typeof(TEnum).GetField(enumValue.ToString());

            // 3. Prüfe, ob das Attribut existiert
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault();

            // 4. Gib die Description zurück, oder Fallback auf den ToString()-Namen
            return (attribute as DescriptionAttribute)?.Description ?? enumValue.ToString();
        }

        /// <summary>
        /// Holt die Description eines Enums (T ist der Enum-Typ).
        /// </summary>
        public static string GetDescriptionFromValue<T>(T enumValue) where T : Enum
        {
            // A value with no named member, or a combined flags value, gives a ToString text that
            // GetMember cannot find. In that case the ToString text itself is returned.
            var memInfo = typeof(T).GetMember(enumValue.ToString()).FirstOrDefault();
            if (memInfo != default(MemberInfo))
            {
                var attributes = memInfo.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>();
                var attribute = attributes.FirstOrDefault();
                return attribute?.Description ?? enumValue.ToString();
            }
            return enumValue.ToString();
        }

        /// <summary>
        /// Gibt alle Werte und Beschreibungen für einen Enum-Typ zurück.
        /// Nützlich für ComboBoxen.
        /// </summary>
        public static ObservableCollection<KeyValuePair<T, string>> GetAllWithDescriptions<T>() where T : Enum
        {
            // Entries follow the order of Enum.GetValues, which is sorted by underlying value, not
            // by declaration.
            return new ObservableCollection<KeyValuePair<T, string>>(
                Enum.GetValues(typeof(T))
                    .Cast<T>()
                    .Select(e => new KeyValuePair<T, string>(e, GetDescriptionFromValue(e)))
            );
        }
        /// <summary>
        /// Sucht nach dem Enum-Member mit der Beschreibung in Klammern, z.B. "Bestätigt(4)".
        /// </summary>
        public static string? GetDescriptionFromKey<TEnum>(string key) where TEnum : Enum
        {
            // Null, empty or whitespace keys return null. Otherwise an empty key would match every
            // description through the substring test below.
            if (string.IsNullOrWhiteSpace(key))
                return null;

            var names = Enum.GetNames(typeof(TEnum));
            foreach (var name in names)
            {
                var attribute = typeof(TEnum)
                    .GetField(name)
                    ?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                    .FirstOrDefault() as DescriptionAttribute;
                var description = attribute?.Description ?? name;
                // Only the first "(" and first ")" count: for "Bestätigt(4)" the key "4" matches.
                var closeIndex = description.IndexOf(')' );
                var openIndex = description.IndexOf('(');
                if (openIndex >= 0 && closeIndex > openIndex)
                {
                    var value = description.Substring(openIndex + 1, closeIndex - openIndex - 1);
                    if (string.Equals(value, key, StringComparison.OrdinalIgnoreCase))
                        return description;
                }
                // Otherwise a member matches by name, or when its description contains the key
                // anywhere, ignoring case. Members are tried in Enum.GetNames order, so a short
                // key can return the first description that merely contains it.
                if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase) ||
                    description.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return description;
            }
            return null;
        }
    }
}
