using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BribeRio.SharedModels.Buchhaltung;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Fortschritt des g0110-STAT-Backfills, meldet <c>StatistikBackfill.FuehreAusAsync</c>
/// an seinen Aufrufer, etwa die Anzeigeoberflaeche.
/// </summary>
public sealed class StatistikBackfillFortschritt
{
    /// <summary>Anzahl bereits verarbeiteter Zeilen.</summary>
    public int Verarbeitet { get; init; }

    /// <summary>Gesamtzahl der zu verarbeitenden Zeilen.</summary>
    public int Gesamt { get; init; }

    /// <summary>Kurzbeschreibung des aktuell laufenden Schritts.</summary>
    public string AktuellerSchritt { get; init; } = "";
}

/// <summary>
/// Ergebnis des g0110-STAT-Backfills, gibt Detailzahlen der Zulaufprufung
/// an den Aufrufer zurueck.
/// </summary>
public sealed class StatistikBackfillErgebnis
{
    /// <summary>Zahl aller geprueften Dokumente.</summary>
    public int DokumenteGesamt { get; set; }

    /// <summary>Zahl der als statistikrelevant erkannten Dokumente.</summary>
    public int Umsatzrelevant { get; set; }

    /// <summary>Zahl der bewusst uebersprungenen Faelle in der Zulaufregel.</summary>
    public int Uebersprungen { get; set; }

    /// <summary>Zahl der tatsaechlich geschriebenen Zeilen.</summary>
    public int ZeilenGeschrieben { get; set; }

    /// <summary>Zahl der nicht zuordenbaren Faelle.</summary>
    public int Fehler { get; set; }

    /// <summary>Meldungstexte der nicht zuordenbaren Faelle.</summary>
    public List<string> Fehlermeldungen { get; } = [];

    /// <summary>True, wenn der Backfill bereits ein frueheres Mal gelaufen ist.</summary>
    public bool BereitsAktiv { get; set; }
}
