using System;
using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Reklamationen
{
    /// <summary>
    /// Eine Position eines anzulegenden Falls.
    /// </summary>
    public sealed class FallPositionRequest
    {
        /// <summary>Referenz der Eingangsposition.</summary>
        public int? EingangspositionId { get; init; }
        /// <summary>Bestellposition, der die Position zugeordnet ist.</summary>
        public int? EinkaufPositionId { get; init; }
        /// <summary>Produkt der Position.</summary>
        public int? ProduktId { get; init; }
        /// <summary>Kurzbeschriftung der Position.</summary>
        public string Bezeichnung { get; init; } = "";
        /// <summary>Seriennummer oder Charge der Position.</summary>
        public string Seriennummer { get; init; } = "";
        /// <summary>Gelieferte Menge.</summary>
        public decimal GelieferteMenge { get; init; }
        /// <summary>Reklamierte Menge.</summary>
        public decimal ReklamierteMenge { get; init; }
        /// <summary>Beschreibung des Mangels an dieser Position.</summary>
        public string MangelText { get; init; } = "";
    }

    /// <summary>Filter für die Abfrage von Fällen.</summary>
    public sealed class FallFilter
    {
        /// <summary>Nur diese Perspektive, <c>null</c> für beide; <see cref="ReklamationRichtung"/>.</summary>
        public ReklamationRichtung? Richtung { get; init; }
        /// <summary>Nur Fälle, die noch nicht beendet sind.</summary>
        public bool NurOffene { get; init; }
        /// <summary>Nur Fälle gegen diesen Lieferanten.</summary>
        public int? LieferantId { get; init; }
        /// <summary>Nur Fälle zu dieser Bestellung.</summary>
        public int? EinkaufBestellungId { get; init; }
        /// <summary>Nur Fälle zu diesem Eingangsvorgang.</summary>
        public int? EingangsvorgangId { get; init; }
        /// <summary>Höchstzahl der gelieferten Fälle.</summary>
        public int MaxAnzahl { get; init; }
    }

    /// <summary>
    /// Anlage einer Reklamation.
    /// </summary>
    public sealed class FallAnlageRequest
    {
        /// <summary>
        /// Defaults to a supplier case when the caller does not set a direction.
        /// </summary>
        public ReklamationRichtung Richtung { get; init; } = ReklamationRichtung.GegenLieferant;
        /// <summary>Der Lieferant.</summary>
        public int? LieferantId { get; init; }
        /// <summary>Ansprechpartner beim Lieferanten.</summary>
        public int? LieferantKontaktId { get; init; }
        /// <summary>Der Kunde.</summary>
        public int? KundeId { get; init; }
        /// <summary>Bestellung, auf die sich der Fall bezieht.</summary>
        public int? EinkaufBestellungId { get; init; }
        /// <summary>Eingangsvorgang, auf den sich der Fall bezieht.</summary>
        public int? EingangsvorgangId { get; init; }
        /// <summary>Verantwortlicher Mitarbeiter.</summary>
        public int? VerantwortlicherMitarbeiterId { get; init; }
        /// <summary>Name des anlegenden Benutzers.</summary>
        public string ErstelltVonName { get; init; } = "";
        /// <summary>
        /// Default classification, matching the defaults on Reklamation.
        /// </summary>
        public ReklamationsArt Art { get; init; } = ReklamationsArt.SonstigerMangel;
        public ReklamationPrioritaet Prioritaet { get; init; } = ReklamationPrioritaet.Normal;
        public string Mangelbeschreibung { get; init; } = "";
        /// <summary>
        /// Defaults to empty, never null, so callers can enumerate it without checks.
        /// </summary>
        public IReadOnlyList<FallPositionRequest> Positionen { get; init; }
            = Array.Empty<FallPositionRequest>();
        /// <summary>
        /// Idempotenzschlüssel der Anlage.
        /// </summary>
        public Guid RequestId { get; init; } = Guid.NewGuid();
    }

    /// <summary>Ein Fall mit seinen Positionen, Kontakten und Anhängen.</summary>
    public sealed class FallAggregat
    {
        /// <summary>
        /// Required so that an aggregate can never exist without its header.
        /// </summary>
        public required Reklamation Kopf { get; init; }
        /// <summary>
        /// The collections default to empty arrays, so missing children read as empty rather than
        /// null.
        /// </summary>
        public IReadOnlyList<ReklamationPosition> Positionen { get; init; }
            = Array.Empty<ReklamationPosition>();
        public IReadOnlyList<ReklamationKontakt> Kontakte { get; init; }
            = Array.Empty<ReklamationKontakt>();
        public IReadOnlyList<ReklamationAnhang> Anhaenge { get; init; }
            = Array.Empty<ReklamationAnhang>();
    }
}
