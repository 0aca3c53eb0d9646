using System;
using System.Linq;

namespace BribeRio.SharedModels.Services.ERechnung
{
    /// <summary>
    /// Ermittelt die Käufer-E-Mail (BT-49) für die E-Rechnung aus den E-Mail-Feldern des Kunden.
    /// </summary>
    public static class ERechnungKaeuferAdresse
    {
        public static string? Ermittle(Kunde? kunde)
        {
            if (kunde is null)
            {
                return null;
            }

            // Order is priority. The first field that yields a plausible address wins, and later
            // fields are not consulted.
            foreach (var kandidat in new[] { kunde.ERechnungEmail, kunde.EmailERechnung, kunde.EmailRechnung, kunde.Email })
            {
                var gefunden = ErsteAdresse(kandidat);
                if (gefunden is not null)
                {
                    return gefunden;
                }
            }

            return null;
        }

        /// <summary>
        /// Also true for a null customer.
        /// </summary>
        public static bool Fehlt(Kunde? kunde) => Ermittle(kunde) is null;

        /// <summary>Erste gültige E-Mail aus einem ggf. ;/,-getrennten Feld; sonst <c>null</c>.</summary>
        private static string? ErsteAdresse(string? feld)
        {
            if (string.IsNullOrWhiteSpace(feld))
            {
                return null;
            }

            // This is a plausibility check only: it needs an '@' that is neither first nor last,
            // so "a@b" passes while "@b" and "a@" are skipped.
            return feld
                .Split(Trenner, StringSplitOptions.RemoveEmptyEntries)
                .Select(teil => teil.Trim())
                .FirstOrDefault(teil => teil.IndexOf('@') is > 0 and var at && at < teil.Length - 1);
        }

        /// <summary>Trennzeichen für mehrere Adressen in einem Feld.</summary>
        private static readonly char[] Trenner = [';', ','];
    }
}
