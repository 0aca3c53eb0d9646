/*
 * Data carrier for one claim or expense item in the income-expense calculation. It holds its
 * source, amounts, notes, tax details and assignment result. The class performs no checks, for
 * example that Netto plus Ust equals Brutto.
 */
using System;

namespace BribeRio.SharedModels.Buchhaltung
{
    public sealed class Forderung
    {
        /// <summary>
        /// Defaults to empty, so Text is non-null unless explicitly set to null.
        /// </summary>
        public string Text { get; set; } = string.Empty;
        public EuerVorgangQuelle Quelle { get; set; }
        public int QuelleId { get; set; }
        public int Nummer { get; set; }
        public EuerVorgangArt Art { get; set; }
        public decimal Netto { get; set; }
        public decimal Ust { get; set; }
        public decimal Brutto { get; set; }
        /// <summary>
        /// Null means no note. Otherwise it names the reason the item is flagged.
        /// </summary>
        public EuerHinweisGrund? Hinweis { get; set; }

        /// <summary>
        /// Die Anschaffung ist auf einem Anlagegut des Registers vermerkt.
        /// </summary>
        public bool AnlagegutImRegister { get; set; }

        /// <summary>
        /// Null when no due date is known.
        /// </summary>
        public DateTime? FaelligAm { get; set; }

        public bool RegelmaessigWiederkehrend { get; set; }

        /// <summary>
        /// The nullable tax fields stay null when no value was given.
        /// </summary>
        public int? EuerWirtschaftlichesJahr { get; set; }
        public DateTime? EuerGesetzlicheFaelligkeit { get; set; }
        public decimal? BetrieblicherAnteilProzent { get; set; }
        public decimal? VorsteuerAbzugBetrieblichProzent { get; set; }
        public string SteuerlicheAngabenNachweis { get; set; }
        public string AnlageSteuerdatenJson { get; set; }
        public DateTime? AnlageErwerbsdatum { get; set; }
        public bool? VorsteuerIstSonstigeLeistung { get; set; }
        public int? SteuerangabenBelegId { get; set; }

        /// <summary>
        /// Set when the tax details could not be attributed unambiguously.
        /// </summary>
        public bool SteuerangabenMehrdeutig { get; set; }

        /// <summary>Zusammenfassung der aktiven Zeilen-Kontierungen, <c>null</c> ohne Kontierung.</summary>
        public BelegKontierung Kontierung { get; set; }

        /// <summary>Wirkung einer Kontierung auf die Vorsteuer-Zeile.</summary>
        public EuerAbzugsart Abzugsart { get; set; }

        /// <summary>
        /// Grund, falls eine Kontierung nicht angerechnet wird.
        /// </summary>
        public EuerHinweisGrund? KontierungsHinweis { get; set; }
    }
}
