/*
 * Carries a document as read for the backfill: header data, parsed positions, the raw positions
 * JSON kept for backup, an unreadable flag and the concurrency marker a write must match.
 */
using System.Collections.Generic;

namespace BribeRio.SharedModels.Services
{
    public class E2aRohbeleg
    {
        public DateTime? Belegdatum { get; set; }

        public string Belegnummer { get; set; } = string.Empty;

        public int DokumentId { get; set; }

        public string DokumenttypCode { get; set; } = string.Empty;

        public int FirmaId { get; set; }

        public bool IstEntwurf { get; set; }

        public string Nebenlaeufigkeitsmarke { get; set; } = string.Empty;

        /// <summary>
        /// Has no default and may be null.
        /// </summary>
        public IReadOnlyList<DokumentPositionSnapshot> Positionen { get; set; }

        public string PositionenJsonRoh { get; set; } = string.Empty;

        public bool PositionenUnlesbar { get; set; }
    }
}
