using System;
namespace BribeRio.SharedModels
{
    /// <summary>
    /// Status eines Produktloeschs: erfolgreich geloescht oder nicht gefunden (bereits zum Zeitpunkt des Aufrufs nicht mehr vorhanden).
    /// </summary>
    public enum ProduktLoeschStatus
    {
        /// <summary>
        /// Geloescht is the first member, so a default ProduktLoeschStatus means deleted.
        /// </summary>
        Geloescht,
        NichtGefunden,
        HatVarianten
    }
    /// <summary>
    /// Ergebnis eines Produktloesch-Vorgangs.
    /// </summary>
    public sealed record ProduktLoeschErgebnis(ProduktLoeschStatus Status, int KindArtikel = 0)
    {
        /// <summary>Convenience: true, wenn der Status Geloescht ist.</summary>
        public bool Geloescht => Status == ProduktLoeschStatus.Geloescht;

        /// <summary>Vorbereitetes Ergebnis fuer einen erfolgreichen Loesch-Aufruf.</summary>
        public static readonly ProduktLoeschErgebnis Erledigt = new(ProduktLoeschStatus.Geloescht);

        /// <summary>Vorbereitetes Ergebnis, wenn das Produkt nicht gefunden wurde.</summary>
        public static readonly ProduktLoeschErgebnis Fehlt = new(ProduktLoeschStatus.NichtGefunden);
    }
    /// <summary>
    /// Fehler beim Loeschen eines Produkts; gibt an, ob der Bestand bereits entfernt wurde.
    /// </summary>
    public sealed class ProduktLoeschFehler : Exception
    {
        /// <summary>
        /// The message comes from the inner exception. BestandEntfernt tells callers whether the
        /// stock was already removed before the failure.
        /// </summary>
        public ProduktLoeschFehler(bool bestandEntfernt, Exception innerException)
            : base(innerException?.Message, innerException)
        {
            BestandEntfernt = bestandEntfernt;
        }

        public bool BestandEntfernt { get; }
    }
}
