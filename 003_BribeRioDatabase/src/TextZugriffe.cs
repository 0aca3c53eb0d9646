using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BribeRio.Database
{
    /// <summary>
    /// Lese- und Schreibzugriffe auf die oeffentlichen string-Eigenschaften eines Typs, je Typ einmal
    /// ermittelt; fuer <see cref="Zeichenpool.TeileTexteDerListe"/>.
    /// </summary>
    internal static class TextZugriffe
    {
        private static readonly ConcurrentDictionary<Type, (Func<object, object?>, Action<object, string>)[]?> _cache = new();

        /// <summary>Null, wenn der Typ keine les- und schreibbare string-Eigenschaft hat.</summary>
        public static (Func<object, object?> getz, Action<object, string> setz)[]? Fuer(Type typ) =>
            _cache.GetOrAdd(typ, t =>
            {
                var zugriffe = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.CanWrite
                                && p.GetIndexParameters().Length == 0
                                && p.GetSetMethod() != null && p.GetGetMethod() != null)
                    .Select(p => ((Func<object, object?>)p.GetValue, (Action<object, string>)((o, v) => p.SetValue(o, v))))
                    .ToArray();
                return zugriffe.Length == 0 ? null : zugriffe;
            });
    }
}
