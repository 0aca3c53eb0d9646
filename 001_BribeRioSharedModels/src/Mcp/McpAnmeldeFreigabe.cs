using System.Threading;
using BribeRio.SharedModels.Verteilung;

namespace BribeRio.SharedModels.Mcp;

/// <summary>
/// Hält den vom Benutzer bestätigten Anmeldekontext für den MCP-Server. Vor jedem Werkzeug
/// lässt sich prüfen, ob ein Kontext noch der bestätigte ist.
/// </summary>
public sealed class McpAnmeldeFreigabe
{
    /// <summary>
    /// Written and read only through Volatile, so a confirmation made on one thread is seen by tool
    /// checks on others without a lock. Record equality compares every field, so a newly built but
    /// equal context still counts as current. After Beenden, none does.
    /// </summary>
    private McpAppKontext? _bestaetigt;

    /// <summary>Der Benutzer hat einen Stand bestätigt — die KI arbeitet mit diesem weiter.</summary>
    public void Bestaetigen(McpAppKontext kontext) => Volatile.Write(ref _bestaetigt, kontext);

    /// <summary>Hebt die Bestätigung auf.</summary>
    public void Beenden() => Volatile.Write(ref _bestaetigt, null);

    /// <summary>Gilt dieser Stand noch — oder hat jemand den Mandanten seither gewechselt?</summary>
    public bool IstAktuell(McpAppKontext kontext) => kontext is not null && kontext == Volatile.Read(ref _bestaetigt);
}

/// <summary>
/// Der Anmeldekontext, den der MCP-Server erhält: Sitzung, Backend, Benutzer, Firma und
/// Mitglied sowie die Verbindungsangaben zur SQL-Instanz oder zu Supabase.
/// </summary>
public sealed record McpAppKontext(
    string Sitzung,
    string Backend,
    Guid BenutzerId,
    int FirmaId,
    int MitgliedId,
    string SqlInstanz = "",
    string Datenbank = "",
    string SupabaseUrl = "",
    string SupabaseAnonKey = "",
    bool SqlLogin = false)
{
    public const string Befehl = "mcp_anmeldung";
}

/// <summary>
/// Die Bitte des Servers an die Hauptapp um einen Anmeldekontext.
/// </summary>
public sealed record McpAnmeldeAnfrage(bool SqlLogin = false);
