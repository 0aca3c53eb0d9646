using BribeRio.SharedModels;
using Microsoft.Extensions.Configuration;
using BribeRio.SharedModels.Enums;
using BribeRio.SharedModels.Finanzen;
using Microsoft.Data.SqlClient;
using BribeRio.Database.Services;

namespace BribeRio.Database.SqlRepository;

/// <summary>
/// Fachliche Art der Auftrag-zu-Rechnung-Abrechnungs-Finalisierung.
/// Die Finalisierung haelt vier fachliche Ausgaenge fest: Erfolg, Sperrkonflikt,
/// bereits vorhandene Schlussrechnung und eine geaenderte Auftragsrechnung.
/// </summary>
public enum AbrechnungsFinalisierungsArt
{
    /// <summary>
    /// NichtGesetzt is member zero and so the default, which keeps an unassigned result from
    /// reading as Finalisiert.
    /// </summary>
    NichtGesetzt,
    Finalisiert,
    Sperrkonflikt,
    SchlussrechnungVorhanden,
    StandGeaendert,
}

/// <summary>
/// Fachliche Art der Finalisierung im Datenbankdienst.
/// Die erwarteten Geschaeftsausgaenge (bereits finalisiert, Konflikt,
/// ReconcileBlockiert, Sperrkonflikt, GuardVerletzt) sind fachlich getrennt.
/// </summary>
public enum FinalisierungsErgebnisArt
{
    /// <summary>
    /// Member zero as well, so an unset value is never Finalisiert.
    /// </summary>
    NichtGesetzt,
    Finalisiert,
    BereitsFinalisiert,
    Konflikt,
    ReconcileBlockiert,
    Sperrkonflikt,
    GuardVerletzt,
}
