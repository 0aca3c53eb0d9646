using BribeRio.SharedModels;

namespace BribeRio.Database.Services;

/// <summary>
/// Die reine Bewertung des Passwort-per-PIN-Rücksetzens (DSFA Massnahme 37), getrennt von der Datenbank, damit sie
/// ohne SQL Server pruefbar ist. Die SQL-Abfragen stehen in <see cref="LokalePasswortRuecksetzung"/>;
/// hier steckt, wie das Ergebnis aussieht, welche Eingaben zugelassen sind und wie oft es gegen die PIN gehen darf.
/// </summary>
public static class PasswortPerPinRegeln
{
    /// <summary>Bewertet den Befund der lokalen Verbindung: fehlende Tabelle oder Spalte, unbekannte Kennung, PIN-Treffer.</summary>
    /// <remarks>
    /// Ohne die Spalte dbo.Firmen_Benutzer.pin gibt es keinen PIN-Abgleich.
    /// </remarks>
    public static PasswortPerPinErgebnisArt BewerteBefund(PasswortPerPinBefund befund)
    {
        if (!befund.OoUsersVorhanden) return PasswortPerPinErgebnisArt.KeineLokaleDatenbank;
        // A missing pin column gives the same answer as an unknown login name, so the response
        // reveals nothing about the schema.
        if (!befund.PinSpalteVorhanden) return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        if (!befund.KennungGefunden) return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        // PIN nicht hinterlegt oder falsch: dieselbe Aussage wie bei einer fremden Kennung (Aufzaehlungsschutz).
        if (befund.PinTreffer <= 0) return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        return PasswortPerPinErgebnisArt.Erfolg;
    }

    /// <summary>Prueft Kennung und PIN auf die ueberschlaegigen Regeln, bevor eine Abfrage laeuft.</summary>
    public static PasswortPerPinErgebnisArt PruefeEingabe(string kennung, string pin)
    {
        // Only blank input gets its own answer; it reveals nothing about stored data.
        if (string.IsNullOrWhiteSpace(kennung) || string.IsNullOrWhiteSpace(pin))
            return PasswortPerPinErgebnisArt.EingabeFehlt;
        // A malformed PIN answers like a wrong one instead of EingabeFehlt, so the format check
        // does not hint whether the login name exists.
        if (!PinFormat.IsValid(pin.Trim()))
            return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        if (!UserCredentialService.ValidateLoginIdentifier(kennung).Ok)
            return PasswortPerPinErgebnisArt.KennungOderPinUnbekannt;
        return PasswortPerPinErgebnisArt.Weiter;
    }
}

/// <summary>
/// Zaehlt Fehlversuche in Folge und zieht eine Wartezeit ab dem dritten. Liegt im Arbeitsspeicher: ein Neustart
/// setzt ihn zurueck (kein dauerhaftes Sperren).
/// </summary>
public sealed class PinVersuchsBremse
{
    private readonly object _schloss = new();
    private int _fehlversuche;
    private DateTime _gesperrtBis = DateTime.MinValue;

    /// <summary>Bremse, die von allen Fenstern gemeinsam genutzt wird, damit ein Neuaufruf den Zaehler nicht loescht.</summary>
    public static PinVersuchsBremse Gemeinsam { get; } = new();

    /// <summary>Wartezeit in Sekunden nach der Zahl der Fehlversuche in Folge; die ersten beiden bleiben ohne Wartezeit.</summary>
    public static int WartesekundenFuer(int fehlversuche) => fehlversuche switch
    {
        <= 2 => 0,
        3 => 5,
        4 => 15,
        5 => 30,
        _ => 60
    };

    /// <summary>Vermerkt einen Fehlversuch und setzt die Sperre fuer die Wartezeit zum angegebenen Zeitpunkt.</summary>
    public void Fehlversuch(DateTime jetzt)
    {
        lock (_schloss)
        {
            // The counter keeps rising past 6; WartesekundenFuer caps the wait at 60 seconds for
            // every value from 6 on.
            _fehlversuche++;
            var sekunden = WartesekundenFuer(_fehlversuche);
            // The lock time is measured from this failure, not added to any remaining wait; for
            // example the fourth failure locks 15 seconds from jetzt.
            if (sekunden > 0) _gesperrtBis = jetzt.AddSeconds(sekunden);
        }
    }

    /// <summary>Setzt nach der Anmeldung alles zurueck.</summary>
    public void Zuruecksetzen()
    {
        lock (_schloss)
        {
            _fehlversuche = 0;
            _gesperrtBis = DateTime.MinValue;
        }
    }

    /// <summary>Restwartezeit in ganzen Sekunden; 0 heisst, es darf sofort versucht werden.</summary>
    public int VerbleibendeSekunden(DateTime jetzt)
    {
        lock (_schloss)
        {
            // DateTime.MinValue after construction or reset means any time passes this check.
            if (jetzt >= _gesperrtBis) return 0;
            // Rounds up, so 0.2 seconds left reports 1 and a caller never sees 0 while still
            // locked.
            return (int)Math.Ceiling((_gesperrtBis - jetzt).TotalSeconds);
        }
    }
}
