/*
 * Holds plain data types for a structured query and its results: a source, fields, filters, sort
 * order, a row limit and an optional grouping with aggregates, plus the table a query returns and
 * the outcome of validating one. The audit writer turns each call into one JSON object and appends
 * it as a single line to a file. The user name comes from a delegate that is called at every
 * write. Both write methods share one lock per instance. Any exception during a write is
 * swallowed, so a failed audit never reaches the caller.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.Database.Analyse.Ki
{
    public sealed class AnalyseKiAbfrage
    {
        public string Quelle { get; init; } = "";
        public IReadOnlyList<string> Felder { get; init; } = Array.Empty<string>();
        public IReadOnlyList<AnalyseKiFilter> Filter { get; init; } = Array.Empty<AnalyseKiFilter>();
        public IReadOnlyList<AnalyseKiSortierung> Sortierung { get; init; } = Array.Empty<AnalyseKiSortierung>();
        /// <summary>
        /// A query that sets no limit asks for at most 100 rows.
        /// </summary>
        public int Limit { get; init; } = 100;
        public AnalyseKiGruppierung? Gruppierung { get; init; }
    }

    public sealed class AnalyseKiFilter
    {
        public string Feld { get; init; } = "";
        public string Op { get; init; } = "=";
        public object? Wert { get; init; }
        /// <summary>
        /// Unlike the other filter properties, Von and Bis have setters, so they can still be
        /// changed after the object is built.
        /// </summary>
        public DateTime? Von { get; set; }
        public DateTime? Bis { get; set; }
    }

    public sealed class AnalyseKiSortierung
    {
        public string Feld { get; init; } = "";
        public string Richtung { get; init; } = "aufsteigend";
    }

    public sealed class AnalyseKiGruppierung
    {
        public IReadOnlyList<string> Nach { get; init; } = Array.Empty<string>();
        public IReadOnlyList<AnalyseKiAggregat> Aggregate { get; init; } = Array.Empty<AnalyseKiAggregat>();
    }

    public sealed class AnalyseKiAggregat
    {
        public string Fn { get; init; } = "";
        public string? Feld { get; init; }
        public string Als { get; init; } = "";
    }

    public sealed class AnalyseKiTabelle
    {
        public DateTime Stand { get; init; }
        public string Quelle { get; init; } = "";
        public IReadOnlyList<string> Spalten { get; init; } = Array.Empty<string>();
        public IReadOnlyList<IReadOnlyList<object?>> Zeilen { get; init; } = Array.Empty<IReadOnlyList<object?>>();
        public string FilterBeschreibung { get; init; } = "";
    }

    public sealed class AnalyseKiAbfrageAudit
    {
        /// <summary>
        /// Called at each write rather than once, so every line records whoever is current at that
        /// moment.
        /// </summary>
        private readonly Func<string> _benutzer;
        private readonly string _pfad;
        /// <summary>
        /// Writes are serialized only within one instance; a second instance writing to the same
        /// path does not share this lock.
        /// </summary>
        private readonly object _lock = new();

        public AnalyseKiAbfrageAudit(Func<string> benutzer, string pfad) { _benutzer = benutzer; _pfad = pfad; }

        public static AnalyseKiAbfrageAudit Standard(Func<string> benutzer)
            => new(benutzer, "C:\\BribeRio_Data\\DATA\\AiAbfrageAudit.jsonl");

        public void SchreibeSql(string status, string verbindung, string sql, int zeilen, long dauerMs,
            int firmaId, string nutzerfrage, string grund)
        {
            try
            {
                // The round-trip format "o" on local time includes the UTC offset, so lines stay
                // comparable across time zones.
                var z = DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                var zeile = System.Text.Json.JsonSerializer.Serialize(
                    new { zeit = z, art = "sql_abfrage", benutzer = _benutzer(), firmaId, status, verbindung, nutzerfrage, sql, grund, zeilen, dauerMs });
                lock (_lock)
                {
                    // Creating an existing directory does nothing, so this is repeated before
                    // every append; the null-forgiving operator assumes the path has a directory
                    // part.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_pfad)!);
                    System.IO.File.AppendAllText(_pfad, zeile + Environment.NewLine);
                }
            }
            catch { /* eine nicht geschriebene Zeile ist kein Grund, die Frage zu verweigern */ }
        }

        /// <summary>
        /// These lines carry no "art" field and use quelle and filter instead of SQL details, so
        /// one audit file holds lines of two different shapes.
        /// </summary>
        public void Schreibe(string quelle, string filterBeschreibung, int zeilen, long dauerMs)
        {
            try
            {
                var z = DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                var zeile = System.Text.Json.JsonSerializer.Serialize(
                    new { zeit = z, benutzer = _benutzer(), quelle, filter = filterBeschreibung, zeilen, dauerMs });
                lock (_lock)
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_pfad)!);
                    System.IO.File.AppendAllText(_pfad, zeile + Environment.NewLine);
                }
            }
            catch { /* eine nicht geschriebene Zeile ist kein Grund, die Frage zu verweigern */ }
        }
    }

    public sealed class AnalyseKiValidierung
    {
        /// <summary>
        /// Derived entirely from Fehler, so a validation with an empty error list counts as
        /// successful.
        /// </summary>
        public bool Ok => Fehler.Count == 0;
        public IReadOnlyList<string> Fehler { get; init; } = Array.Empty<string>();
        public AnalyseKiAbfrage? Abfrage { get; init; }
        public string FilterBeschreibung { get; init; } = "";
        public AnalyseKiAnsicht? Ansicht { get; init; }
    }
}
