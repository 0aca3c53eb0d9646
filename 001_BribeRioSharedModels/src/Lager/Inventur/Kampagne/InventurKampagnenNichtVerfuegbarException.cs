using System;
using System.Collections.Generic;
using System.Reflection;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Die Datenbank kennt die Kampagnen-Tabellen nicht, weil die Migration fehlt (Skript 243).
    /// Die App behandelt Kampagnen dann als "nicht verfuegbar" und bietet nur die Einzelinventur an,
    /// statt den Nutzer mitten in der Arbeit mit einer Rohmeldung sitzenzulassen.
    /// </summary>
    /// <remarks>
    /// Erkannt wird am Wortlaut des Server-Fehlers.
    /// </remarks>
    public sealed class InventurKampagnenNichtVerfuegbarException : InvalidOperationException
    {
        public const string Meldung = "Die Datenbank kennt die Inventur-Kampagnen noch nicht " +
                                      "(Migration 243 fehlt). Einzelinventuren funktionieren weiter.";

        public InventurKampagnenNichtVerfuegbarException(Exception innere = null)
            : base(Meldung, innere) { }

        /// <summary>
        /// Tabelle nicht im Schema. PostgREST meldet <b>PGRST205</b> ("Could not find the table
        /// … in the schema cache") und Postgres <b>42P01</b>. <b>PGRST204</b> (Spalte nicht gefunden)
        /// zaehlt nicht: dort ist die Tabelle vorhanden.
        /// </summary>
        public static bool IstFehlendeTabelle(string meldung)
        {
            if (string.IsNullOrWhiteSpace(meldung)) return false;
            // Checked first: a message with PGRST204 is never treated as a missing table, even if
            // it also contains another matching code.
            if (meldung.Contains("PGRST204")) return false;                 // Spalte fehlt, Tabelle ist da
            // The message must name a campaign table, so a missing unrelated table is not mistaken
            // for the missing migration.
            if (!meldung.Contains("inventur_kampagne", StringComparison.OrdinalIgnoreCase)) return false;
            return meldung.Contains("PGRST205")
                   || meldung.Contains("42P01")
                   || meldung.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                   || meldung.Contains("could not find the table", StringComparison.OrdinalIgnoreCase)
                   || meldung.Contains("Ungültiger Objektname", StringComparison.OrdinalIgnoreCase)
                   || meldung.Contains("Invalid object name", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Der volle Fehlertext: PostgREST verpackt den Grund in <c>PostgrestException.Content</c>,
        /// die Ausnahmemeldung nennt bloss "Error 400.". Wer nur den ersten Text ansieht, erkennt
        /// PGRST205 nie. Gelesen werden hoechstens acht Ebenen (Inner-Exceptions), jede nur einmal.
        /// </summary>
        public static string Fehlertext(Exception ex)
        {
            var teile = new List<string>();
            var gesehen = new HashSet<Exception>();
            var tiefe = 0;
            // Stops after 8 levels or on the first exception already seen, so a cyclic
            // InnerException chain cannot loop forever.
            for (var e = ex; e != null && tiefe < 8 && gesehen.Add(e); e = e.InnerException, tiefe++)
            {
                if (!string.IsNullOrEmpty(e.Message)) teile.Add(e.Message);
                var inhalt = InhaltOderNull(e);
                if (!string.IsNullOrEmpty(inhalt)) teile.Add(inhalt);
            }
            // Messages and contents are joined with spaces in order from outer to inner, so
            // IstFehlendeTabelle can search one string.
            return string.Join(" ", teile);
        }

        private static string InhaltOderNull(Exception ausnahme)
        {
            // Keine PostgrestException-Referenz im SharedModel; daher ueber Reflexion
            var eig = ausnahme.GetType().GetProperty("Content", BindingFlags.Public | BindingFlags.Instance);
            // Only a public, non-indexed string property named Content is read; anything else
            // yields null.
            if (eig == null || eig.PropertyType != typeof(string) || eig.GetIndexParameters().Length != 0) return null;
            // A getter that throws must not hide the original error, so its exception is
            // swallowed.
            try { return eig.GetValue(ausnahme) as string; } catch (Exception) { return null; }
        }
    }
}
