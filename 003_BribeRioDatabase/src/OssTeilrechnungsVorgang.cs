using System.Collections.Generic;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    /// <summary>
    /// Das Ergebnis der OSS-Sicht auf eine Teilrechnung: die Abschlagsrechnungen
    /// **eines** Basisdokumentes und — falls vorhanden — den wirksamen(!) Schlussbeleg dazu.
    /// </summary>
    public sealed class OssTeilrechnungsVorgang
    {
        /// <summary>
        /// Die Basisrechnung (Schema: die AbschlagsRechnung/Schlussrechnung führt auf das
        /// Basisdokument). <c>null</c>, wenn zur Teilrechnung kein Basisdokument gefunden wurde.
        /// In diesem Fall liegt nur das genannte Quell-Dokument vor und wird nach seinem Typ
        /// als Abschlag oder Schluss gewertet.
        /// </summary>
        public int? BasisDokumentId { get; init; }

        /// <summary>
        /// Die zur Basis gehörenden AbschlagsRechnungen, nach Datum und Nummer sortiert.
        /// Nie null — bei keinem Abschlag eine leere Liste.
        /// </summary>
        public IReadOnlyList<Dokument> Abschlaege { get; init; } = System.Array.Empty<Dokument>();

        /// <summary>Die wirksame Schlussrechnung zur selben Basis.
        /// <c>null</c>, wenn keine wirksame Schlussrechnung gefunden wurde.</summary>
        public Dokument Schluss { get; init; }
    }
}
