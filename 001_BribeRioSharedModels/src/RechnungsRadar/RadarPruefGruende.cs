namespace BribeRio.SharedModels.RechnungsRadar;

/// <summary>
/// Die bindende Ableitung des Prüfgrunds eines Radar-Treffers.
///
/// <para>
/// Der Empfänger sagt etwas über die Adressierung, nicht über den Grund zur Nachfrage. Diese
/// Funktion legt fest, was vor der Adresse gilt, und lebt im Klassenbibliotheks-Modul, damit die
/// Tests die Ableitung prüfen können.
/// </para>
/// </summary>
public static class RadarPruefGruende
{
    /// <summary>
    /// Der Grund zur Nachfrage, in fester Reihenfolge: Zurückstellung vor Widerspruch vor Mahnung
    /// vor der technischen Ursache vor der inhaltlichen vor der von der Adresse hergeleiteten.
    /// </summary>
    public static RadarPruefGrund Bestimme(RadarKandidat k)
    {
        ArgumentNullException.ThrowIfNull(k);

        // The order of these checks is the priority. A deferred hit stays deferred even if it also
        // has a contradiction or a reminder.
        if (k.Entscheidung == RadarEntscheidung.Spaeter)
        {
            return RadarPruefGrund.Zurueckgestellt;
        }
        // Whitespace-only contradiction text counts as none.
        if (!string.IsNullOrWhiteSpace(k.DokumentartWiderspruch))
        {
            return RadarPruefGrund.Widerspruch;
        }
        if (k.IstMahnung)
        {
            return RadarPruefGrund.Mahnung;
        }
        if (k.KiNichtVerfuegbar)
        {
            return RadarPruefGrund.KiNichtErreicht;
        }
        if (k.Stufe == RechnungsStufe.Unsicher)
        {
            return RadarPruefGrund.Unsicher;
        }

        // The addressee decides only when no earlier reason applies; any other addressee value
        // gives Pruefen.
        return k.Adressat switch
        {
            RadarAdressat.AnDritte => RadarPruefGrund.FremderEmpfaenger,
            RadarAdressat.Unklar => RadarPruefGrund.EmpfaengerUnklar,
            _ => RadarPruefGrund.Pruefen,
        };
    }
}
