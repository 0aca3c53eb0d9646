using Supabase;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;

namespace BribeRio.Database;

/// <summary>
/// Supabase-Client des Servers mit eigenem Tabellenzugriff.
/// </summary>
public sealed class BribeRioSupabaseClient : Client
{
    /// <summary>
    /// The key is captured in the lambda, so every Realtime header request reuses the key given at
    /// construction.
    /// </summary>
    public BribeRioSupabaseClient(string supabaseUrl, string supabaseKey, SupabaseOptions? options = null)
        : base(supabaseUrl, supabaseKey, options)
    {
        /* Der Realtime-Pfad bekommt den Schluessel als apikey-Kopfzeile. */
        Realtime.GetHeaders = () => RealtimeKopfzeilen(supabaseKey);
    }

    /// <summary>Kopfzeilen fuer den Realtime-Pfad: apikey, sofern ein Schluessel vorliegt.</summary>
    internal static Dictionary<string, string> RealtimeKopfzeilen(string schluessel)
        => string.IsNullOrEmpty(schluessel)
            ? new Dictionary<string, string>()
            : new Dictionary<string, string> { ["apikey"] = schluessel };

    /// <summary>
    /// Hides the base From so table access goes through PostgrestLesen.Tabelle; the call resolves
    /// here only when the static type is this class.
    /// </summary>
    public new IPostgrestTable<TModel> From<TModel>() where TModel : BaseModel, new()
        => PostgrestLesen.Tabelle<TModel>(Postgrest);
}
