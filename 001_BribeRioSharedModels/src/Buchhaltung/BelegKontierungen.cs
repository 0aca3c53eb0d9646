/*
 * Keeps, per id, the resolved account assignment, plus two sets of ids: those that could not be
 * resolved and those flagged as Anlageverdacht. Lookups treat ids of zero or below as absent.
 */
using BribeRio.SharedModels.Enums;

namespace BribeRio.SharedModels.Buchhaltung
{
    public sealed class BelegKontierung
    {
        /// <summary>
        /// Null number or label become empty strings, so ToString and callers never see null.
        /// </summary>
        public BelegKontierung(Kontenrahmen rahmen, string nummer, string bezeichnung)
        {
            Rahmen = rahmen;
            Nummer = nummer ?? string.Empty;
            Bezeichnung = bezeichnung ?? string.Empty;
        }

        public Kontenrahmen Rahmen { get; }
        public string Nummer { get; }
        public string Bezeichnung { get; }

        /// <summary>
        /// E.g. number "1200" with an empty label gives "1200"; with label "Bank" it gives "1200
        /// Bank".
        /// </summary>
        public override string ToString() =>
            string.IsNullOrEmpty(Bezeichnung) ? Nummer : $"{Nummer} {Bezeichnung}";
    }

    public sealed class BelegKontierungen
    {
        /// <summary>
        /// Shared empty instance; the properties expose its collections only through read-only
        /// interfaces.
        /// </summary>
        public static readonly BelegKontierungen Leer =
            new(new Dictionary<int, BelegKontierung>(), new HashSet<int>(), new HashSet<int>());

        public BelegKontierungen(
            IReadOnlyDictionary<int, BelegKontierung> aufgeloest,
            IReadOnlySet<int> nichtAufloesbar,
            IReadOnlySet<int>? anlageverdacht = null)
        {
            // Null arguments are replaced by empty collections, so the lookups below need no null
            // checks; non-null arguments are stored by reference.
            Aufgeloest = aufgeloest ?? new Dictionary<int, BelegKontierung>();
            NichtAufloesbar = nichtAufloesbar ?? new HashSet<int>();
            Anlageverdacht = anlageverdacht ?? new HashSet<int>();
        }

        public IReadOnlyDictionary<int, BelegKontierung> Aufgeloest { get; }
        public IReadOnlySet<int> NichtAufloesbar { get; }
        public IReadOnlySet<int> Anlageverdacht { get; }

        /// <summary>
        /// Ids of zero or below short-circuit to null without touching the dictionary; an unknown
        /// id also gives null.
        /// </summary>
        public BelegKontierung? Fuer(int belegId) =>
            belegId > 0 && Aufgeloest.TryGetValue(belegId, out var k) ? k : null;

        public bool IstNichtAufloesbar(int belegId) => belegId > 0 && NichtAufloesbar.Contains(belegId);

        public bool HatAnlageverdacht(int belegId) => belegId > 0 && Anlageverdacht.Contains(belegId);
    }
}
