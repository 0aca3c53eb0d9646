using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>
    /// Einstellungen des Bankabgleich-Autopiloten.
    /// Hält die globale Schalterstellung, die Per-Konto-Überschreibungen, die
    /// Betragsgrenze, die Intervallzeit, die freigegebenen Regeln sowie die KI-Schalter.
    /// </summary>
    public sealed class BankAutopilotEinstellungen
    {
        /// <summary>
        /// Voreinstellung für die Betragsgrenze: 1 000 €. Gilt sowohl für
        /// neue Einstellungen als auch für Ablagen ohne das Feld
        /// <see cref="Betragsgrenze" />.
        /// </summary>
        public static readonly decimal StandardBetragsgrenze = 1000m;

        /// <summary>Voreinstellung für das Ziehintervall des Autopiloten in Stunden.</summary>
        public const int StandardIntervallStunden = 4;

        /// <summary>Kürzestes einstellbares Ziehintervall in Stunden.</summary>
        public const int KleinstesIntervallStunden = 1;

        /// <summary>Längstes einstellbares Ziehintervall in Stunden — die volle Tagesspanne.</summary>
        public const int GroesstesIntervallStunden = 24;

        /// <summary>
        /// The initializer keeps 1000 whenever a deserializer does not set this property.
        /// </summary>
        public decimal Betragsgrenze { get; set; } = StandardBetragsgrenze;

        /// <summary>Globale Schalterstellung.</summary>
        public BankAutopilotModus Modus { get; set; }

        /// <summary>
        /// Intervallzeit des Autopiloten in Stunden. Gültig von <see cref="KleinstesIntervallStunden" />
        /// bis <see cref="GroesstesIntervallStunden" />; alles außerhalb fällt auf den
        /// Voreinstellungswert zurück, wirkt also wie nicht gesetzt.
        /// </summary>
        public int AutopilotIntervallStunden { get; set; } = StandardIntervallStunden;

        /// <summary>
        /// Per-Konto-Überschreibungen des Modus. Ein Konto ohne Eintrag folgt der globalen
        /// Schalterstellung.
        /// </summary>
        public List<BankAutopilotKonto> Konten { get; set; }

        public string GeaendertVon { get; set; }
        public DateTime? GeaendertAm { get; set; }

        /// <summary>Freigegebene Bankregeln.</summary>
        public List<BankRegel> Regeln { get; set; }

        /// <summary>Versionszähler der Regelliste.</summary>
        public long RegelnVersion { get; set; }

        /// <summary>Versionszähler der ganzen Autopilot-Einstellungen.</summary>
        public long Stand { get; set; }

        /// <summary>
        /// Herkunft des Einstellungsstandes: ob der Datensatz wirklich gelesen wurde, aus der
        /// lokalen Kopie stammt oder auf Standard steht. Die Herkunft gehört zum Abruf, nicht
        /// zum Datensatz, und wird daher von keinem der beiden Serialisierer geschrieben.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public BankAutopilotStandPruefung StandPruefung { get; set; }

        /// <summary>
        /// Gesetzt, wenn diese Werte aus der lokalen Kopie kommen.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool AusAblage { get; set; }

        /// <summary>
        /// Ist der Einstellungsstand bestätigt?
        /// </summary>
        public bool IstStandBestaetigt() => StandPruefung == BankAutopilotStandPruefung.Bestaetigt;

        /// <summary>
        /// Freigabe der KI, Soll-Zahlungen einzutragen.
        /// </summary>
        public bool KiDarfZahlungenEintragen { get; set; }

        /// <summary>
        /// Freigabe der KI, den Bankabgleich selbst abzuschließen.
        /// </summary>
        public bool KiDarfBankabgleichAbschliessen { get; set; }

        /// <summary>
        /// Die Freigabe zum Abschließen: der Schalter <b>und</b> ein bestätigter Einstellungsstand.
        /// </summary>
        public bool KiDarfAbschliessen() => KiDarfBankabgleichAbschliessen && IstStandBestaetigt();

        /// <summary>
        /// Returns a new instance on each call, so callers may change it freely. Konten and Regeln
        /// stay null, and Modus keeps the enum's default value.
        /// </summary>
        public static BankAutopilotEinstellungen Standard() => new();

        /// <summary>Steht die globale Schalterstellung auf Autopilot?</summary>
        public bool IstAutopilot() => Modus == BankAutopilotModus.Autopilot;

        /// <summary>
        /// Die in Kraft stehende Intervallzeit. Ein Wert außerhalb von <c>1 bis 24</c>
        /// (0, negativ, größer 24) zählt als nicht gesetzt und fällt auf
        /// <see cref="StandardIntervallStunden" /> zurück.
        /// </summary>
        public TimeSpan AutopilotIntervall() =>
            TimeSpan.FromHours(IstGueltigesIntervall(AutopilotIntervallStunden)
                ? AutopilotIntervallStunden : StandardIntervallStunden);

        /// <summary>
        /// Both bounds are inclusive: 1 and 24 are valid, while 0 and 25 are not.
        /// </summary>
        public static bool IstGueltigesIntervall(int stunden) =>
            stunden >= KleinstesIntervallStunden && stunden <= GroesstesIntervallStunden;

        /// <summary>
        /// In welchem Modus ein Konto abläuft: die Überschreibung, wenn das Konto in der Liste
        /// steht, sonst der globale Modus. Der Vergleich rechnet mit der normalisierten IBAN —
        /// eine Überschreibung mit anders geschriebener, aber gleicher IBAN trifft das Konto genauso.
        /// Das Ergebnis ist <see cref="BankAutopilotModus.Automatik" /> oder
        /// <see cref="BankAutopilotModus.Assistent" />.
        /// </summary>
        public BankAutopilotModus ModusFuer(string kontoIban)
        {
            // Normalizing means " de12 3456" and "DE123456" select the same entry. A null or blank
            // IBAN yields "", which skips the lookup and leaves the global mode.
            string schluessel = NormaleIban(kontoIban);
            // A null list counts as empty and null entries are skipped. If several entries
            // normalize to the same IBAN, LastOrDefault lets the last one win.
            var konto = string.IsNullOrEmpty(schluessel) ? null
                : (Konten ?? new List<BankAutopilotKonto>())
                    .Where(k => k != null)
                    .LastOrDefault(k => string.Equals(NormaleIban(k.Iban), schluessel, StringComparison.Ordinal));
            // An entry's mode replaces the global mode outright, even when the global mode is
            // Autopilot and the entry's is not.
            BankAutopilotModus basis = konto?.Modus ?? Modus;
            // Only two values come out: Automatik and Autopilot both become Automatik, and every
            // other mode becomes Assistent.
            return DecktAutomatik(basis) ? BankAutopilotModus.Automatik : BankAutopilotModus.Assistent;
        }

        /// <summary>
        /// Autopilot counts as covering Automatik, so both answer true here.
        /// </summary>
        public static bool DecktAutomatik(BankAutopilotModus modus) =>
            modus is BankAutopilotModus.Automatik or BankAutopilotModus.Autopilot;

        /// <summary>
        /// Läuft global oder auf irgendeinem Konto eine Stufe, die Automatik umfasst?
        /// </summary>
        public bool IstIrgendwoAutomatik()
        {
            // The global mode is checked first. A null list or null entries contribute nothing.
            if (DecktAutomatik(Modus)) return true;
            var konten = Konten;
            return konten != null && konten.Any(k => k != null && DecktAutomatik(k.Modus));
        }

        /// <summary>Tiefe Kopie — Konten und Regeln der Kopie sind von denen des Originals getrennt.</summary>
        public BankAutopilotEinstellungen Kopie() => new()
        {
            Modus = Modus,
            Konten = Konten?
                .Where(k => k != null)
                .Select(k => new BankAutopilotKonto { Iban = k.Iban ?? "", Modus = k.Modus })
                .ToList(),
            Betragsgrenze = Betragsgrenze,
            AutopilotIntervallStunden = AutopilotIntervallStunden,
            KiDarfZahlungenEintragen = KiDarfZahlungenEintragen,
            KiDarfBankabgleichAbschliessen = KiDarfBankabgleichAbschliessen,
            GeaendertVon = GeaendertVon,
            GeaendertAm = GeaendertAm,
            Regeln = Regeln?
                .Where(r => r != null)
                .Select(r => r.Kopie())
                .ToList(),
            RegelnVersion = RegelnVersion,
            Stand = Stand,
            StandPruefung = StandPruefung,
            AusAblage = AusAblage
        };

        /// <summary>
        /// Removes every whitespace character, not just those at the ends, then upper-cases
        /// invariantly, so " de 12 34 " becomes "DE1234". Other separators such as hyphens stay.
        /// Null, empty or blank input gives "".
        /// </summary>
        public static string NormaleIban(string iban) =>
            string.IsNullOrWhiteSpace(iban) ? "" : new string(iban.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }
}
