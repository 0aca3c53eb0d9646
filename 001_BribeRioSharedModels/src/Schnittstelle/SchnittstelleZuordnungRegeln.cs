using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BribeRio.SharedModels.Schnittstelle;

/// <summary>
/// Die gemeinsamen Prüfregeln der Personenadressen je Datenbank (Architektur 3.8.11):
/// Sowohl der Server je Anmeldung als auch das Anlegen am Eingang prüfen gegen sie, und sie müssen
/// gleich prüfen, sonst ist die eingegebene Lage vor der Anmeldung nicht die dabei verwendete.
/// </summary>
public static class SchnittstelleZuordnungRegeln
{
    /// <summary>
    /// Die Namensform einer Personenadresse von höchstens 40 Zeichen aus Ziffern, Kleinbuchstaben,
    /// Bindestrich und Unterstrich. Je Mandant eindeutig.
    /// </summary>
    public const int NameHoechstens = 40;

    /// <summary>
    /// One letter or digit plus up to 39 more makes at most 40, matching NameHoechstens, so both
    /// must change together. Only lowercase matches, so callers normalise first.
    /// </summary>
    private static readonly Regex Muster = new(@"^[a-z0-9][a-z0-9_-]{0,39}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Schreibweise vor dem Prüfen und Speichern.
    /// </summary>
    public static string Normalisiere(string? name)
    {
        // Null becomes empty, which the pattern rejects.
        return (name ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Der Name selbst. Die reservierten Zeichenketten regelt der Anmelder neben der Datenbank.
    /// </summary>
    public static bool NameGueltig(string? name)
    {
        var n = Normalisiere(name);
        // "briberio" fits the pattern but is reserved.
        return Muster.IsMatch(n) && n != "briberio";
    }

    /// <summary>
    /// Erster Fehler in der Lage; (Zeile, Ursache) mit der Zeile der Lageanordnung.
    /// </summary>
    public static (int Zeile, string Ursache)? Pruefe(
        IReadOnlyList<SchnittstelleDatenbankZuordnung> liste, string bribeRioDatenbank)
    {
        // Database names must be unique across the whole list, whatever the company, after
        // trimming and ignoring case.
        var dbn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names must be unique per company only; two companies may use the same name.
        var namen = new HashSet<(int Firma, string Name)>();
        // Only the first faulty row is reported, with its zero-based index; later rows are not
        // checked.
        for (var k = 0; k < liste.Count; k++)
        {
            var z = liste[k];
            if (string.IsNullOrWhiteSpace(z.Datenbank))
            {
                return (k, "datenbank_fehlt");
            }
            if (z.FirmaId <= 0)
            {
                return (k, "firma_fehlt");
            }
            var n = Normalisiere(z.Name);
            // Checked before NameGueltig so the reserved name gets its own cause instead of
            // "name_ungueltig".
            if (n == "briberio")
            {
                return (k, "name_briberio");
            }
            if (!NameGueltig(n))
            {
                return (k, "name_ungueltig");
            }
            // A blank database name turns this check off.
            if (!string.IsNullOrWhiteSpace(bribeRioDatenbank)
                && string.Equals(z.Datenbank.Trim(), bribeRioDatenbank.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return (k, "datenbank_briberio");
            }
            if (!dbn.Add(z.Datenbank.Trim()))
            {
                return (k, "datenbank_doppelt");
            }
            if (!namen.Add((z.FirmaId, n)))
            {
                return (k, "name_doppelt");
            }
        }
        // No error, which includes an empty list.
        return null;
    }

    /// <summary>
    /// Zeichenkette und Leerzeichen bereinigt für die Aufzeichnung.
    /// </summary>
    public static IReadOnlyList<SchnittstelleDatenbankZuordnung> Bereinige(IEnumerable<SchnittstelleDatenbankZuordnung> liste)
    {
        // The same trimming and normalising as Pruefe, so stored values match what was checked.
        return liste.Select(z => z with { Datenbank = z.Datenbank.Trim(), Name = Normalisiere(z.Name) }).ToList();
    }
}
