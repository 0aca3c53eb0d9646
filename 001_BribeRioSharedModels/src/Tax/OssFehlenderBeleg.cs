namespace BribeRio.SharedModels.Tax
{
    /// <summary>
    /// Ein Geschaeftsvorfall, bei dem der Leistungsort/Bestimmungslandsatz wegen fehlender
    /// Stammdaten nicht bestimmt werden konnte — sichtbar als <em>fehlend</em> gekennzeichnet,
    /// nicht als Inlandsumsatz geschluckt.
    /// </summary>
    public sealed class OssFehlenderBeleg
    {
        /// <summary>Geschaeftsvorfall.</summary>
        public int DokumentId { get; init; }

        /// <summary>Vorfallnummer.</summary>
        public int Nr { get; init; }

        /// <summary>Leistungs-/Transaktionsdatum.</summary>
        public DateTime Datum { get; init; }

        /// <summary>Erkannte Lieferlaenderangabe; <c>null</c>, wenn kein Land erkennbar ist.</summary>
        public string? Lieferland { get; init; }

        /// <summary>Gesamtbetrag (USt-Buchungsbasis).</summary>
        public decimal Brutto { get; init; }

        /// <summary>Grund des Fehlens, z. B. "keine Lieferadresse".</summary>
        public string Grund { get; init; } = string.Empty;

        /// <summary>Beleg-Typ (<c>RE</c>/<c>GU</c>).</summary>
        public string BelegTyp { get; init; } = string.Empty;

        /// <summary>Code des Hinweises.</summary>
        public string Code { get; init; } = string.Empty;

        /// <summary>Code der Herkunft des Hinweises.</summary>
        public string Herkunft { get; init; }
    }
}
