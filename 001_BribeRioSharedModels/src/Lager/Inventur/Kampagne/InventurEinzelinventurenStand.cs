using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Lager.Inventur.Kampagne
{
    /// <summary>
    /// Die Einzelinventuren (Sitzungen) eines Jahres mit daraus abgeleiteten Kennzahlen.
    /// </summary>
    public sealed record InventurEinzelinventurenStand(int Jahr, IReadOnlyList<LagerplatzInventur> Sitzungen)
    {
        /// <summary>
        /// Counts every session, cancelled ones included, unlike PositionenGesamt and Gezaehlt.
        /// </summary>
        public int Anzahl => Sitzungen.Count;

        /// <summary>Sitzungen, die noch nicht im Endzustand sind.</summary>
        public int Laufend => Sitzungen.Count(s => !InventurStatusMaschine.IstEndzustand(s.Status));

        /// <summary>Sitzungen im Status <em>Abgeschlossen</em>.</summary>
        public int Abgeschlossen => Sitzungen.Count(s => s.Status == InventurStatus.Abgeschlossen);

        /// <summary>Sitzungen im Status <em>Storniert</em>.</summary>
        public int Storniert => Sitzungen.Count(s => s.Status == InventurStatus.Storniert);

        /// <summary>Summe der Positionen über die nicht-stornierten Sitzungen.</summary>
        public int PositionenGesamt => Sitzungen.Where(s => s.Status != InventurStatus.Storniert).Sum(s => s.PositionenGesamt);

        /// <summary>
        /// Skips cancelled sessions like PositionenGesamt does. For example, kept session 40/30
        /// plus cancelled 10/10 gives PositionenGesamt 40 and Gezaehlt 30.
        /// </summary>
        public int Gezaehlt => Sitzungen.Where(s => s.Status != InventurStatus.Storniert).Sum(s => s.PositionenGezaehlt);
    }
}
