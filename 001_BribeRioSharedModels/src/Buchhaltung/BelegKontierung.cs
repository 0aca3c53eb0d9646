using System.Collections.Generic;
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Was ein Sachbeleg aufs Konto gebucht hat, mit Nummer und Bezeichnung im Kontenrahmen.
    /// </summary>
    public sealed class BelegKontierung
    {
        public BelegKontierung(Kontenrahmen rahmen, string nummer, string bezeichnung)
        {
            Rahmen = rahmen;
            Nummer = nummer ?? string.Empty;
            Bezeichnung = bezeichnung ?? string.Empty;
        }

        /// <summary>Der Rahmen, in dem die Nummer gilt - derselbe, aus dem die Bezeichnung stammt.</summary>
        public Kontenrahmen Rahmen { get; }

        /// <summary>Die Kontonummer im Rahmen.</summary>
        public string Nummer { get; }

        /// <summary>
        /// Wie das Konto sich nennt; leer, wenn keine Bezeichnung vorliegt.
        /// </summary>
        public string Bezeichnung { get; }

        /// <summary>
        /// Without a name only the number is shown, with no trailing space.
        /// </summary>
        public override string ToString()
            => string.IsNullOrEmpty(Bezeichnung) ? Nummer : Nummer + " " + Bezeichnung;
    }

    /// <summary>
    /// Die Kontierungen der Belege, die die Buchhaltung kennt.
    /// </summary>
    public sealed class BelegKontierungen
    {
        public BelegKontierungen(
            IReadOnlyDictionary<int, BelegKontierung> aufgeloest,
            IReadOnlySet<int> nichtAufloesbar,
            IReadOnlySet<int> anlageverdacht = null)
        {
            // Null arguments become empty collections, so the queries below never meet null.
            Aufgeloest = aufgeloest ?? new Dictionary<int, BelegKontierung>();
            NichtAufloesbar = nichtAufloesbar ?? new HashSet<int>();
            Anlageverdacht = anlageverdacht ?? new HashSet<int>();
        }

        /// <summary>Was mit Sicherheit auf dem Konto des Belegs liegt.</summary>
        public IReadOnlyDictionary<int, BelegKontierung> Aufgeloest { get; }

        /// <summary>
        /// Belege, deren Konto sich nicht aufloesen laesst.
        /// </summary>
        public IReadOnlySet<int> NichtAufloesbar { get; }

        public IReadOnlySet<int> Anlageverdacht { get; }

        /// <summary>
        /// Ids of zero or below are never resolved, even if the dictionary contains them.
        /// </summary>
        public BelegKontierung? Fuer(int belegId)
            => belegId > 0 && Aufgeloest.TryGetValue(belegId, out var k) ? k : null;

        public bool IstNichtAufloesbar(int belegId) => belegId > 0 && NichtAufloesbar.Contains(belegId);

        public bool HatAnlageverdacht(int belegId) => belegId > 0 && Anlageverdacht.Contains(belegId);

        /// <summary>
        /// A shared instance with no entries, for when no receipt postings are known.
        /// </summary>
        public static readonly BelegKontierungen Leer = new BelegKontierungen(
            new Dictionary<int, BelegKontierung>(),
            new HashSet<int>(),
            new HashSet<int>());
    }
}
