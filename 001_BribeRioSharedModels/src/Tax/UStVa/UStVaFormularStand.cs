/*
 * Mutable container for one complete form state, holding the year, period, period kind, header,
 * field rows, notes and linked asset and receipt entries. The header and every list start as new
 * empty instances, so callers can read or add to them without null checks.
 */
using System;
using System.Collections.Generic;

namespace BribeRio.SharedModels.Tax.UStVa
{
    /// <summary>
    /// Vollständiger Stand des UStVa-Formulars.
    /// </summary>
    public sealed class UStVaFormularStand
    {
        public int Jahr { get; set; }
        public int Periode { get; set; }
        public UStVAZeitraum Zeitraum { get; set; }
        public bool AngabenGeprueft { get; set; }
        public DateTime ErstelltAm { get; set; }

        public UStVaFormularKopf Kopf { get; set; } = new();
        /// <summary>
        /// Defaults to a fixed version label unless it is set.
        /// </summary>
        public string FormularVersion { get; set; } = "USt1A-2026-2025-12-29";
        public List<UStVaFormularZeile> Zeilen { get; set; } = new();
        public List<string> Hinweise { get; set; } = new();
        public List<string> SperrendeQuellHinweise { get; set; } = new();
        public List<UStVaAnlagenNutzung> AnlagenNutzungen { get; set; } = new();
        public List<UStVABelegDetail> Belege { get; set; } = new();
        public string Pruefvermerk { get; set; } = string.Empty;
    }
}
