// Stand-in for the Supabase.Realtime package: only the header source the client sets; no connection, no events.
namespace Supabase.Realtime
{
    public class RealtimeClient
    {
        public Func<Dictionary<string, string>>? GetHeaders { get; set; }
    }
}
