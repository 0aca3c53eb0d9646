namespace BribeRio.SharedModels.Services.ERechnung;

/// <summary>
/// Ermittelt die elektronische Adresse des Rechnungsempfängers aus den
/// Kundendaten.
/// </summary>
public static class ERechnungKaeuferAdresse
{
    private static readonly char[] Trenner = { ';', ',' };

    /// <summary>
    /// Erste zulässige elektronische Adresse des Käufers, sonst <c>null</c>.
    /// Vorrang hat <c>ERechnungEmail</c>, dann die Rechnungs-Mails und zuletzt
    /// die allgemeine E-Mail des Kunden.
    /// </summary>
    public static string Ermittle(Kunde kunde)
    {
        if (kunde is null)
        {
            return null;
        }

        // The array order sets the priority. The first field holding any usable address wins, and
        // later fields are not read.
        foreach (var roh in new[] { kunde.ERechnungEmail, kunde.EmailERechnung, kunde.EmailRechnung, kunde.Email })
        {
            var adresse = ErsteAdresse(roh);
            if (adresse != null)
            {
                return adresse;
            }
        }
        return null;
    }

    /// <summary>Fehlt die elektronische Adresse des Käufers?</summary>
    public static bool Fehlt(Kunde kunde) => Ermittle(kunde) == null;

    /// <summary>
    /// Erste gültig wirkende Adresse eines Feldes. Mehrere Adressen können mit
    /// ‚;‘ oder ‚,‘ getrennt sein.
    /// </summary>
    private static string ErsteAdresse(string feld)
    {
        if (string.IsNullOrWhiteSpace(feld))
        {
            return null;
        }

        // Parts are trimmed. A part counts if its first '@' is neither at the start nor at the
        // end, so parts like "@host" or "name@" are skipped. There is no further syntax check.
        var kandidaten = feld.Split(Trenner, StringSplitOptions.RemoveEmptyEntries);
        return kandidaten.Select(teil => teil.Trim())
                         .FirstOrDefault(teil => teil.IndexOf('@') > 0 && teil.IndexOf('@') < teil.Length - 1);
    }
}
