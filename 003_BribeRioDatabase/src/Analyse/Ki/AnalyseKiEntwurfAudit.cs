/*
 * Appends one JSON line per draft event to a log file, recording the time, the user from the
 * supplied callback, the event name, and the draft's id, type, title, summary and optional detail.
 * Standard builds an instance for a fixed data-directory path, and Schreibe serializes each entry
 * before taking the lock to append it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BribeRio.Database.Analyse.Ki
{
    /// <summary>
    /// JSONL-Protokoll: Erstellung, Bestaetigung und Verwerfung jedes Entwurfs. Ohne dieses
    /// Protokoll waere nachtraeglich nicht mehr auszumachen, welcher Vorgang auf einen
    /// KI-Vorschlag zurueckgeht.
    /// </summary>
    public sealed class AnalyseKiEntwurfAudit
    {
        /// <summary>
        /// The lock is static, so appends from all instances in the process are serialized, even
        /// when they write to different paths.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly string _pfad;
        /// <summary>
        /// Called on every write, so the user is read when each entry is logged.
        /// </summary>
        private readonly Func<string> _benutzer;

        public AnalyseKiEntwurfAudit(string pfad, Func<string> benutzer)
        {
            _pfad = pfad;
            _benutzer = benutzer;
        }

        public static AnalyseKiEntwurfAudit Standard(Func<string> benutzer)
        {
            var pfad = System.IO.Path.Combine("C:\\BribeRio_Data\\DATA", "AiEntwurfAudit.jsonl");
            return new AnalyseKiEntwurfAudit(pfad, benutzer);
        }

        /// <summary>detail ist die Fehlermeldung bei Misserfolg.</summary>
        public void Schreibe(AnalyseKiEntwurf entwurf, string ereignis, string? detail = null)
        {
            // Any exception, including from the user callback or serialization, is swallowed.
            try
            {
                var zeile = JsonSerializer.Serialize(new
                {
                    zeit = DateTime.Now.ToString("O"),
                    benutzer = _benutzer(),
                    ereignis,
                    id = entwurf.Id,
                    typ = entwurf.Typ.ToString(),
                    titel = entwurf.Titel,
                    zusammenfassung = entwurf.Zusammenfassung,
                    detail,
                });
                lock (_lock)
                {
                    // Runs before each append, so a deleted folder is recreated.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_pfad)!);
                    System.IO.File.AppendAllLines(_pfad, new[] { zeile });
                }
            }
            catch
            {
                // Protokollierung darf eine Entscheidung nicht verhindern oder verfaelschen.
            }
        }
    }

}
