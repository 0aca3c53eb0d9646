using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;

namespace BribeRio.Database
{
    /// <summary>
    /// Mapping von <see cref="SqlDataReader"/>-Zeilen auf Modellklassen.
    /// <para>
    /// Pro Zieltyp und Spaltenliste wird einmal ein Mapper gebaut und gecacht; die Eigenschaften werden
    /// ueber kompilierte Setter statt ueber Reflection pro Zeile befuellt.
    /// </para>
    /// </summary>
    public static class SqlModelMapper
    {
        private static readonly ConcurrentDictionary<string, Action<object, SqlDataReader, Zeichenpool>> _mapCache = new();
        // Ein Zeichenpool pro Reader; spaetere Aufrufe mit demselben Reader holen denselben Pool wieder ab.
        private static readonly ConditionalWeakTable<SqlDataReader, Zeichenpool> _pools = new();

        // Letzter-Setz-Cache (ThreadStatic): wird Map fuer denselben Typ mit derselben Spaltenliste wiederholt
        // aufgerufen, wird der zuletzt aufgeloeste Mapper direkt verwendet, ohne Cache-Schluessel und Lookup.
        [ThreadStatic] private static Type? _letzterTyp;
        [ThreadStatic] private static string[]? _letzteSpalten;
        [ThreadStatic] private static Action<object, SqlDataReader, Zeichenpool>? _letzterAbbilder;

        public static T Map<T>(SqlDataReader r) where T : new()
        {
            var obj = new T();
            MapInto(obj, r);
            return obj;
        }

        /// <summary>
        /// Baut/holt einen kompilierten Mapper aus dem Cache und uebertraegt die Feldwerte auf das
        /// uebergebene Zielobjekt.
        /// </summary>
        public static void MapInto<T>(T obj, SqlDataReader r)
        {
            if (obj is null) { throw new ArgumentNullException(nameof(obj)); }

            // Hot-Path-Verkuerzung: gleicher Typ + gleiche Spalten wie beim letzten Aufruf in diesem
            // Thread -> gemerkten Mapper nutzen, ohne den _mapCache-Schluessel zu bauen.
            var cached = LetzterAbbilder(typeof(T), r);
            if (cached is null) {
                var cacheKey = BuildCacheKey(typeof(T), r);
                // The key holds every column name, so readers with the same columns share one
                // mapper. The factory may run more than once under contention, but any of the
                // results fits, because the mapper depends only on the type and the column list.
                cached = _mapCache.GetOrAdd(cacheKey, _ => BuildMapper(typeof(T), r));
                Merke(typeof(T), r, cached);
            }
            // GetValue hands back the same pool for the same reader instance. Texts are therefore
            // shared across all rows read from that reader, and the pool stays alive only as long
            // as the reader does.
            cached(obj, r, _pools.GetValue(r, _ => new Zeichenpool()));
        }

        private static Action<object, SqlDataReader, Zeichenpool>? LetzterAbbilder(Type t, SqlDataReader r)
        {
            var spalten = _letzteSpalten;
            // Any mismatch in type, column count or names returns null and sends the call down the
            // full cache path.
            if (_letzterAbbilder is null
                || _letzterTyp != t
                || spalten is null
                || spalten.Length != r.FieldCount)
            {
                return null;
            }
            for (int i = 0; i < spalten.Length; i++) {
                // Names are compared case-insensitively, which matches the lowercased cache key.
                // So a column renamed only in case still reuses the remembered mapper.
                if (!string.Equals(spalten[i], r.GetName(i), StringComparison.OrdinalIgnoreCase)) {
                    return null;
                }
            }
            return _letzterAbbilder;
        }

        private static void Merke(Type t, SqlDataReader r, Action<object, SqlDataReader, Zeichenpool> mapper)
        {
            // The names are copied now because the reader may later be a different one with other
            // columns.
            var spalten = new string[r.FieldCount];
            for (int i = 0; i < spalten.Length; i++) {
                spalten[i] = r.GetName(i);
            }
            _letzterTyp = t;
            _letzteSpalten = spalten;
            _letzterAbbilder = mapper;
        }

        /// <summary>
        /// Stabiler Cachekey: Zieltyp + volle Spaltenliste des Readers (kleingeschrieben, in Reader-Reihenfolge).
        /// </summary>
        private static string BuildCacheKey(Type t, SqlDataReader r)
        {
            var cols = new string[r.FieldCount];
            for (int i = 0; i < r.FieldCount; i++) { cols[i] = r.GetName(i); }
            // For type Ns.Kunde with columns Id and Name, the key is "Ns.Kunde|id|name". Column
            // order is part of the key.
            return t.FullName + "|" + string.Join("|", cols.Select(c => c.ToLowerInvariant()));
        }

        /// <summary>
        /// Kompiliert eine feste Liste von Settern fuer alle schreibbaren Eigenschaften von
        /// <paramref name="t"/>, die eine passende Spalte im Reader finden.
        /// Match per Property-Name ODER <c>[ColumnAttribute(Name=...)]</c>, case-insensitive.
        /// </summary>
        private static Action<object, SqlDataReader, Zeichenpool> BuildMapper(Type t, SqlDataReader r)
        {
            var colIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < r.FieldCount; i++) {
                // If a column name appears twice, regardless of case, the later index overwrites
                // the earlier one, so the last column wins.
                colIndex[r.GetName(i)] = i;
            }

            // Reihenfolge: Text, dann einfache Werttypen, dann Enums, dann alles uebrige.
            var props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
                .OrderBy(p => GetPropertyPriority(p.PropertyType))
                .ToArray();

            // Spaltennamen, die bereits von einer Eigenschaft mit ColumnAttribute belegt sind.
            var headerHaelt = new HashSet<string>(
                props.Where(HasColumnAttribute).Select(GetColumnName),
                StringComparer.OrdinalIgnoreCase);

            var setters = new List<Action<object, SqlDataReader, Zeichenpool>>();

            foreach (var p in props) {
                var columnName = GetColumnName(p);
                // Only a property with JsonIgnore and no ColumnAttribute gives up its column, and
                // only when an attributed property already claims that name. Any other property
                // sharing a name keeps its setter, and both are filled.
                if (!HasColumnAttribute(p) && IsJsonIgnored(p) && headerHaelt.Contains(columnName)) {
                    continue; // Spalte gehoert der Eigenschaft mit ColumnAttribute
                }
                if (!colIndex.TryGetValue(columnName, out var idx)) {
                    // Ersatzweise die Spalte mit "Json"-Suffix versuchen.
                    var fallbackName = columnName.EndsWith("Json", StringComparison.OrdinalIgnoreCase)
                        ? columnName
                        : columnName + "Json";
                    if (!colIndex.TryGetValue(fallbackName, out idx)) {
                        continue;
                    }
                }

                var targetType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                // A non-nullable value type cannot take null, so on DBNull its current value is
                // left unchanged.
                var darfNull = !p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) is not null;
                // Reine Strings laufen ueber den Zeichenpool.
                var istText = p.PropertyType == typeof(string);

                var setze = Setzer(p);
                // Mehrfach vorkommende Texte teilen sich ueber den Pool dieselbe Zeichenketten-Instanz.
                setters.Add((obj, reader, pool) =>
                {
                    if (reader.IsDBNull(idx)) {
                        if (darfNull) { setze(obj, null); }
                        return;
                    }
                    var raw = reader.GetValue(idx);
                    // Only string properties fed a string value go through the pool. Everything
                    // else is converted, and JSON lists may have their element texts pooled.
                    object? value = istText && raw is string s0 ? pool.Teile(s0) : KonvertiereWert(raw, targetType, pool);
                    setze(obj, value);
                });
            }

            return (obj, reader, pool) =>
            {
                // Setters run in the priority order of the properties: text, then simple values,
                // then enums, then the rest. This only matters if a property setter has side
                // effects on other properties.
                for (int i = 0, n = setters.Count; i < n; i++) { setters[i](obj, reader, pool); }
            };
        }

        /// <summary>
        /// Setter fuer eine Eigenschaft als kompilierter Ausdrucksbaum statt <see cref="PropertyInfo.SetValue(object, object)"/>.
        /// <see cref="PropertyInfo.SetValue(object, object)"/> bleibt Fallback fuer statische Setter, Werttypen
        /// als deklarierenden Typ und Werte, die nicht direkt zum Eigenschaftstyp passen.
        /// </summary>
        private static Action<object, object?> Setzer(PropertyInfo p)
        {
            var st = p.GetSetMethod(false);
            // A compiled call on a value-type declaring type would set a boxed copy, so these
            // cases and static setters use PropertyInfo.SetValue.
            if (st is null || st.IsStatic || p.DeclaringType is null || p.DeclaringType.IsValueType) {
                return p.SetValue;
            }

            Action<object, object?> kompiliert;
            try {
                var objP = Expression.Parameter(typeof(object), "o");
                var valP = Expression.Parameter(typeof(object), "v");
                var typed = Expression.Convert(objP, p.DeclaringType);
                var call = Expression.Call(typed, st, Expression.Convert(valP, p.PropertyType));
                kompiliert = Expression.Lambda<Action<object, object?>>(call, objP, valP).Compile();
            } catch {
                return p.SetValue;
            }

            // NULL nur direkt setzen, wenn der Typ es erlaubt; sonst uebernimmt PropertyInfo.SetValue.
            var typ = p.PropertyType;
            var nullErlaubt = !typ.IsValueType || Nullable.GetUnderlyingType(typ) is not null;

            return (obj, wert) =>
            {
                // The compiled path is taken only when the value already has the property type, or
                // is an allowed null. Other values go through SetValue, which may convert them or
                // throw.
                if (wert is null ? nullErlaubt : typ.IsInstanceOfType(wert)) {
                    kompiliert(obj, wert);
                    return;
                }
                p.SetValue(obj, wert);
            };
        }

        private static bool HasColumnAttribute(PropertyInfo p)
            => p.GetCustomAttribute<ColumnAttribute>() is not null
               || p.GetCustomAttributes(true).Any(a => a.GetType().FullName == "Supabase.Postgrest.Attributes.ColumnAttribute");

        private static bool IsJsonIgnored(PropertyInfo p)
            => p.GetCustomAttributes(true).Any(a => a.GetType().FullName == "Newtonsoft.Json.JsonIgnoreAttribute");

        private static string GetColumnName(PropertyInfo p)
        {
            // Name aus dem ColumnAttribute hat Vorrang vor dem Eigenschaftsnamen.
            var columnAttr = p.GetCustomAttribute<ColumnAttribute>();
            if (columnAttr is not null && !string.IsNullOrWhiteSpace(columnAttr.Name)) {
                return columnAttr.Name;
            }
            if (p.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().FullName == "Supabase.Postgrest.Attributes.ColumnAttribute") is { } supabaseAttr) {
                var prop = supabaseAttr.GetType().GetProperty("ColumnName") ?? supabaseAttr.GetType().GetProperty("Name");
                if (prop?.GetValue(supabaseAttr) is string s && !string.IsNullOrWhiteSpace(s)) {
                    return s;
                }
            }
            return p.Name;
        }

        /// <summary>
        /// Reihenfolge der Eigenschaften: 0 Text, 1 Zahl/Bool/decimal/DateTime/Guid, 2 Enum, 9 alles uebrige.
        /// </summary>
        private static int GetPropertyPriority(Type pt)
        {
            var u = Nullable.GetUnderlyingType(pt) ?? pt;
            if (u == typeof(string)) { return 0; }
            if (u.IsPrimitive || u == typeof(decimal) || u == typeof(DateTime) || u == typeof(Guid)) { return 1; }
            if (u.IsEnum) { return 2; }
            return 9;
        }

        /// <summary>
        /// Normalisiert auf UTC: <see cref="DateTimeKind.Utc"/> bleibt, <see cref="DateTimeKind.Local"/> wird
        /// umgerechnet, <see cref="DateTimeKind.Unspecified"/> wird als UTC markiert.
        /// </summary>
        public static DateTime NormalizeSqlDateTime(DateTime dt)
            => dt.Kind switch
            {
                DateTimeKind.Utc => dt,
                DateTimeKind.Local => dt.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
            };

        // --- Konvertierung: Spaltenwert -> Zieltyp --------------------------------------------

        /// <summary>Konvertierung ohne Zeichenpool.</summary>
        private static object? ConvertValue(object raw, Type targetType)
            => KonvertiereWert(raw, targetType, null);

        /// <summary>
        /// Konvertierungspfad mit optionalem <see cref="Zeichenpool"/>: Primitive direkt,
        /// JSON-Texte werden deserialisiert, 8-Byte-Arrays werden big-endian als <see cref="long"/> gelesen.
        /// </summary>
        private static object? KonvertiereWert(object raw, Type targetType, Zeichenpool? pool)
        {
            if (raw is null || raw == DBNull.Value) {
                return null;
            }

            // This is checked before the IsInstanceOfType test below, which would otherwise return
            // a DateTime unchanged without normalizing its kind.
            if (targetType == typeof(DateTime) && raw is DateTime rawDateTime) {
                return NormalizeSqlDateTime(rawDateTime);
            }
            if (targetType.IsInstanceOfType(raw)) {
                return raw;
            }
            // Exactly 8 bytes are read big-endian: 00 00 00 00 00 00 01 02 gives 258. Arrays of
            // other lengths fall through to the general conversion.
            if (targetType == typeof(long) && raw is byte[] bytes && bytes.Length == 8) {
                return BinaryPrimitives.ReadInt64BigEndian(bytes);
            }
            if (targetType == typeof(Guid)) {
                // A non-Guid value that is not valid Guid text makes Guid.Parse throw a
                // FormatException.
                return raw is Guid g ? g : Guid.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "");
            }

            // Text zuerst mit invarianter Kultur parsen, dann mit de-DE; Ergebnis immer als UTC.
            if (targetType == typeof(DateTime)) {
                if (raw is DateTime rawStamp) {
                    return NormalizeSqlDateTime(rawStamp);
                }
                var s = Convert.ToString(raw, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(s)) {
                    // Blank text yields DateTime.MinValue, not null, even for nullable DateTime
                    // properties.
                    return DateTime.MinValue;
                }
                // AssumeUniversal together with AdjustToUniversal treats text without an offset as
                // UTC. Text with an offset is shifted to UTC.
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var inv)) {
                    return DateTime.SpecifyKind(inv, DateTimeKind.Utc);
                }
                if (DateTime.TryParse(s, CultureInfo.GetCultureInfo("de-DE"), DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var de)) {
                    return DateTime.SpecifyKind(de, DateTimeKind.Utc);
                }
                // letztes Mittel (kann FormatException werfen)
                return NormalizeSqlDateTime(Convert.ToDateTime(raw, CultureInfo.InvariantCulture));
            }

            if (targetType == typeof(bool)) {
                if (raw is bool bValue) {
                    return bValue;
                }
                if (raw is byte bt) {
                    return bt != 0;
                }
                var s = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim();
                // "1" and "0" are handled before bool.Parse, which accepts only true or false in
                // any case and throws on everything else.
                if (s == "1") {
                    return true;
                }
                if (s == "0") {
                    return false;
                }
                return bool.Parse(s ?? "false");
            }

            // Enums: Zahl, Name, Description-Text oder Name mit umschriebenen Umlauten.
            if (targetType.IsEnum) {
                if (raw is not null && targetType.IsInstanceOfType(raw)) {
                    return raw;
                }
                // Numbers are converted to the enum's underlying type. Values with no defined
                // member are still accepted and returned as they are.
                if (raw is byte or short or int or long) {
                    var num = Convert.ChangeType(raw, Enum.GetUnderlyingType(targetType), CultureInfo.InvariantCulture);
                    return Enum.ToObject(targetType, num);
                }
                var s = Convert.ToString(raw, CultureInfo.InvariantCulture)?.Trim();
                if (string.IsNullOrWhiteSpace(s)) {
                    // Blank text gives the enum's default, the value 0, whether or not a member
                    // has that value.
                    return Activator.CreateInstance(targetType);
                }
                // Enum.TryParse also accepts numeric text and comma-separated names, ignoring
                // case.
                if (Enum.TryParse(targetType, s, true, out var parsed)) {
                    return parsed;
                }
                var byDescription = TryParseEnumByDescription(targetType, s);
                if (byDescription is not null) {
                    return byDescription;
                }
                var norm = NormalizeGerman(s);
                // Umlaut spellings are tried last. For example, "Gebühr" is matched against the
                // member Gebuehr.
                if (Enum.TryParse(targetType, norm, true, out var parsed2)) {
                    return parsed2;
                }
                throw new ArgumentException($"Requested value '{s}' was not found in enum {targetType.Name}.");
            }

            // leere Zeichenkette / "null" abfangen; JSON-Texte in komplexe Typen deserialisieren.
            if (raw is string text) {
                text = text.Trim();
                // Empty text or the word null gives the default of a non-nullable value type, and
                // null otherwise.
                if (text.Length == 0 || text.Equals("null", StringComparison.OrdinalIgnoreCase)) {
                    return targetType.IsValueType && Nullable.GetUnderlyingType(targetType) is null
                        ? Activator.CreateInstance(targetType)
                        : null;
                }
                if (text.StartsWith("{") || text.StartsWith("[")) {
                    // Text starting with a bracket is treated as JSON only for complex targets.
                    // Strings, primitives and the other simple types continue to the general
                    // conversion.
                    if (targetType != typeof(string) && !targetType.IsPrimitive && targetType != typeof(decimal)
                        && targetType != typeof(DateTime) && targetType != typeof(Guid) && !targetType.IsEnum) {
                        object? nested;
                        try { nested = JsonConvert.DeserializeObject(text, targetType); }
                        catch {
                            // Invalid JSON does not abort the row; it gives the same default as
                            // empty text.
                            return targetType.IsValueType && Nullable.GetUnderlyingType(targetType) is null
                                ? Activator.CreateInstance(targetType)
                                : null;
                        }
                        // Only list results have their element texts pooled; other objects are
                        // returned unchanged.
                        pool?.TeileTexteDerListe(nested);
                        return nested;
                    }
                }
            }

            try {
                // Convert.ChangeType needs IConvertible on the value and uses the invariant
                // culture, so decimal text must use a dot.
                return Convert.ChangeType(raw, targetType, CultureInfo.InvariantCulture);
            } catch {
                var str = Convert.ToString(raw, CultureInfo.InvariantCulture);
                if (targetType == typeof(string)) {
                    return str ?? "";
                }
                // Unconvertible values are handed back unchanged, leaving the setter to accept or
                // reject them.
                return raw;
            }
        }

        private static object? TryParseEnumByDescription(Type enumType, string input)
        {
            foreach (var name in Enum.GetNames(enumType)) {
                var finder = enumType.GetField(name);
                if (finder is null) {
                    continue;
                }
                var attrs = finder.GetCustomAttributes(false);
                foreach (var attr in attrs) {
                    // DescriptionAttribute ueber den Typnamen erkennen.
                    if (attr.GetType().FullName != "System.ComponentModel.DescriptionAttribute") {
                        continue;
                    }
                    var desc = attr.GetType().GetProperty("Description")?.GetValue(attr) as string;
                    // Descriptions are compared trimmed and case-insensitively. The first member
                    // in GetNames order that matches wins.
                    if (!string.IsNullOrWhiteSpace(desc) && string.Equals(desc.Trim(), input.Trim(), StringComparison.OrdinalIgnoreCase)) {
                        return Enum.Parse(enumType, name, true);
                    }
                }
            }
            return null;
        }

        private static string NormalizeGerman(string s)
            => s.Replace("ä", "ae").Replace("Ä", "Ae")
                .Replace("ö", "oe").Replace("Ö", "Oe")
                .Replace("ü", "ue").Replace("Ü", "Ue")
                .Replace("ß", "ss");

        /// <summary>Liest eine oeffentliche Eigenschaft per Name (case-insensitive).</summary>
        public static object? GetValue(object obj, string prop)
            => obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(obj);

        /// <summary>True, wenn die Eigenschaft existiert und der Wert (typkonvertiert) gesetzt wurde.</summary>
        public static bool TrySet(object obj, string prop, object? value)
        {
            var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p is null || !p.CanWrite) { return false; }
            if (value is null) {
                // Null cannot go into a non-nullable value type, so false is returned instead of
                // throwing.
                if (p.PropertyType.IsValueType && Nullable.GetUnderlyingType(p.PropertyType) is null) { return false; }
                p.SetValue(obj, null);
                return true;
            }
            var target = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            if (target.IsAssignableFrom(value.GetType())) {
                p.SetValue(obj, value);
                return true;
            }
            // Convert.ChangeType may still throw here for values that do not convert. Only the
            // null and missing-property cases return false.
            p.SetValue(obj, Convert.ChangeType(value, target));
            return true;
        }

        /// <summary>Liest eine Eigenschaft als String.</summary>
        public static string? GetString(object obj, string prop)
        {
            var v = GetValue(obj, prop);
            return v is null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Pool fuer Zeichenketten pro <see cref="SqlDataReader"/>: gleiche kurze Texte teilen sich eine Instanz.
    /// Lebensdauer gleich der des Readers (ueber <see cref="ConditionalWeakTable{TKey,TValue}"/>).
    /// </summary>
    internal sealed class Zeichenpool
    {
        /// <summary>
        /// The pool uses ordinal comparison, so texts that differ only in case stay separate
        /// instances.
        /// </summary>
        private readonly Dictionary<string, string> _werte = new(StringComparer.Ordinal);

        internal const int MaxLaenge = 256;
        internal const int MaxEintraege = 200_000;

        public string Teile(string text)
        {
            // string.Empty is returned, so every empty text is one shared instance.
            if (text.Length == 0) { return string.Empty; }
            // lange Texte werden nicht gepoolt.
            if (text.Length > MaxLaenge) { return text; }
            if (_werte.TryGetValue(text, out var bestehend)) { return bestehend; }
            // Obergrenze fuer die Anzahl gemerkter Texte.
            if (_werte.Count < MaxEintraege) { _werte.Add(text, text); }
            return text;
        }

        /// <summary>
        /// Wie <see cref="Teile(string)"/>, aber fuer die Texteigenschaften der Elemente einer deserialisierten Liste.
        /// </summary>
        public void TeileTexteDerListe(object? gelesen)
        {
            // Only IList results are walked; empty lists and non-list objects are left as they
            // are.
            if (gelesen is not System.Collections.IList l || l.Count == 0) { return; }
            try {
                foreach (var e in l) {
                    if (e is null) { continue; }
                    var zugriffe = TextZugriffe.Fuer(e.GetType());
                    if (zugriffe is null) { continue; }
                    foreach (var (getz, setz) in zugriffe) {
                        if (getz(e) is string t && t.Length > 0 && t.Length <= MaxLaenge) {
                            var kanon = Teile(t);
                            // The property is written back only when the pool holds an earlier
                            // equal instance, so first occurrences are never written.
                            if (!ReferenceEquals(kanon, t)) { setz(e, kanon); }
                        }
                    }
                }
            }
            catch { /* sekundaerer Pool: Fehler hier duerfen das Mapping nicht abbrechen */ }
        }
    }
}
