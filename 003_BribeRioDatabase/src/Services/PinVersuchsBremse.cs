using System.Linq;

namespace BribeRio.Database.Services
{
    /// <summary>
    /// Zählt die aufeinanderfolgenden Fehlversuche der Selbstbedienung und gibt
    /// ab der dritten Daneben-Eingabe eine Wartezeit vor, bevor die Datenbank
    /// erneut gefragt wird.
    /// </summary>
    public sealed class PinVersuchsBremse
    {
        readonly object _schloss = new();
        int _fehlversuche;

        /// <summary>
        /// MinValue means no wait, since every given time compares at or after it.
        /// </summary>
        System.DateTime _gesperrtBis = System.DateTime.MinValue;

        /// <summary>
        /// Die Wartesekunden, die nach der `fehlversuche`-ten Daneben-Eingabe gelten.
        /// </summary>
        public static int WartesekundenFuer(int fehlversuche) => fehlversuche switch
        {
            <= 2 => 0,
            3 => 5,
            4 => 15,
            5 => 30,
            _ => 60,
        };

        /// <summary>Vermerkt eine Daneben-Eingabe und setzt gegebenenfalls die Wartezeit.</summary>
        public void Fehlversuch(System.DateTime jetzt)
        {
            lock (_schloss)
            {
                _fehlversuche++;
                // The count keeps rising while failures continue; from the sixth on, the wait
                // stays at 60 seconds.
                var sek = WartesekundenFuer(_fehlversuche);
                // The first two failures leave the end time untouched; from the third on, it is
                // set afresh from jetzt, e.g. the fourth failure at time t waits until t + 15 s.
                if (sek > 0) _gesperrtBis = jetzt.AddSeconds(sek);
            }
        }

        /// <summary>Bei Erfolg zurückstellen.</summary>
        public void Zuruecksetzen()
        {
            lock (_schloss) { _fehlversuche = 0; _gesperrtBis = System.DateTime.MinValue; }
        }

        /// <summary>
        /// Wie viele Sekunden noch zu warten ist — 0, solange nichts zu warten ist.
        /// </summary>
        public int VerbleibendeSekunden(System.DateTime jetzt)
        {
            lock (_schloss)
            {
                if (jetzt >= _gesperrtBis) return 0;
                // Rounds up, so 4.2 s remaining reports 5, and 0 only appears once the wait is
                // over.
                return (int)System.Math.Ceiling((_gesperrtBis - jetzt).TotalSeconds);
            }
        }

        /// <summary>
        /// Die gemeinsame Bremse für die Selbstbedienung.
        /// </summary>
        public static PinVersuchsBremse Gemeinsam { get; } = new();
    }

    /// <summary>
    /// Eine auf dem SQL Server gefundene Datenbank.
    /// </summary>
    public sealed class SqlDatenbankEintrag
    {
        public string Name { get; init; } = "";

        /// <summary>Der Zustand der Datenbank.</summary>
        public string Zustand { get; init; } = "ONLINE";

        public SqlDatenbankArt Art { get; init; }

        public int Tabellen { get; init; }

        public int? SchemaVersion { get; init; }

        public int? Benutzer { get; init; }

        public bool DetailsUnbekannt { get; init; }
    }

    /// <summary>
    /// Ergebnis der Prüfung gegen SQL Server.
    /// </summary>
    public sealed record SqlServerBefund
    {
        /// <summary>Der Server war erreichbar.</summary>
        public bool Erreichbar { get; init; }

        public SqlPruefFehler Fehler { get; init; }

        public string Meldung { get; init; } = "";

        public int? SqlFehlernummer { get; init; }

        public string Servername { get; init; } = "";

        public string ProduktVersion { get; init; } = "";

        public string Edition { get; init; } = "";

        public bool? DarfDatenbankAnlegen { get; init; }

        public bool GrossKleinUnterscheidend { get; init; }

        public bool ListeEingeschraenkt { get; init; }

        public System.Collections.Generic.IReadOnlyList<SqlDatenbankEintrag> Datenbanken { get; init; }
            = System.Array.Empty<SqlDatenbankEintrag>();

        public int WeitereDatenbanken { get; init; }

        public string GeprueftFuer { get; init; } = "";

        /// <summary>
        /// Null counts as empty and both names are trimmed; case matters only when the server
        /// compares case-sensitively.
        /// </summary>
        public bool NamenGleich(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(),
                GrossKleinUnterscheidend ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase);

        public SqlDatenbankEintrag Finde(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return Datenbanken.FirstOrDefault(d => NamenGleich(d.Name, name));
        }

        /// <summary>
        /// A positive count means some databases were left out of the list.
        /// </summary>
        public bool ListeVollstaendig => WeitereDatenbanken == 0;

        /// <summary>
        /// A name absent from a complete list is known not to exist; a name missing from a partial
        /// list is known only if it was the name checked for.
        /// </summary>
        public bool KenntExistenz(string name) =>
            Finde(name) != null || ListeVollstaendig || NamenGleich(name, GeprueftFuer);

        public int? Hauptversion => SqlServerBestandsaufnahme.Hauptversion(ProduktVersion);
    }
}
