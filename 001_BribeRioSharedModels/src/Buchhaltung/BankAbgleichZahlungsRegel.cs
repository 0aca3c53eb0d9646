using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BribeRio.SharedModels.Buchhaltung
{
    /// <summary>Ergebnis der Pruefung, ob eine Banktransaktion einen Beleg bezahlen kann.</summary>
    public sealed class BankAbgleichBefund
    {
        public bool AlsZahlungBuchbar { get; init; }

        public decimal Zahlbetrag { get; init; }

        public DateTime Zahlungsdatum { get; init; }

        public BankAbgleichHindernis Hindernis { get; init; }

        public string Referenzschluessel { get; init; } = string.Empty;
    }

    /// <summary>
    /// Die reine Zahlen- und Gueltigkeitsregel des Bankabgleichs. Als Zahlung
    /// buchbar ist nur eine Abbuchung gegen einen Ausgabe- oder Steuerbeleg;
    /// Einnahmebelege gehoeren auf die Verkaufsseite, alle anderen sind
    /// ergebnisneutral. Der Referenzschluessel entsteht aus der Kennung der
    /// Banktransaktion.
    /// </summary>
    public static class BankAbgleichZahlungsRegel
    {
        /// <summary>Praefix des Referenzschluessels einer Banktransaktion.</summary>
        public const string Praefix = "BANK:";

        public static string Referenzschluessel(int bankTransaktionId)
            => Praefix + bankTransaktionId.ToString(CultureInfo.InvariantCulture);

        public static BankAbgleichBefund Pruefe(BankTransaktionModel transaktion, BelegModel beleg)
        {
            if (transaktion is null || beleg is null)
                return new BankAbgleichBefund { Hindernis = BankAbgleichHindernis.BetragNull };

            string schluessel = Referenzschluessel(transaktion.Id);
            if (transaktion.Betrag == 0m)
                return new BankAbgleichBefund { Hindernis = BankAbgleichHindernis.BetragNull, Referenzschluessel = schluessel };

            switch (EuerVorgangMapper.BestimmeArt(beleg))
            {
                case EuerVorgangArt.Einnahme:
                    return new BankAbgleichBefund { Hindernis = BankAbgleichHindernis.EinnahmebelegGehoertAufDieVerkaufsseite, Referenzschluessel = schluessel };
                case EuerVorgangArt.Ausgabe:
                case EuerVorgangArt.Steuer:
                    break;
                default:
                    return new BankAbgleichBefund { Hindernis = BankAbgleichHindernis.BelegIstErgebnisneutral, Referenzschluessel = schluessel };
            }

            // A positive amount is a credit, which cannot pay an expense. Only debits, meaning
            // negative amounts, can be booked.
            if (transaktion.Betrag > 0m)
                return new BankAbgleichBefund { Hindernis = BankAbgleichHindernis.RichtungWidersprichtDemBeleg, Referenzschluessel = schluessel };

            return new BankAbgleichBefund
            {
                AlsZahlungBuchbar = true,
                Zahlbetrag = Math.Abs(transaktion.Betrag),
                Zahlungsdatum = transaktion.Datum.Date,
                Hindernis = BankAbgleichHindernis.Keines,
                Referenzschluessel = schluessel
            };
        }
    }
}
