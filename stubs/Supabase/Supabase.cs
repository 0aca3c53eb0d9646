// Stand-in for the Supabase package: Supabase.Client with its Postgrest, Auth and Realtime parts and Rpc, and
// SupabaseOptions. Table calls and Rpc run on the local PostgreSQL (environment variable BRIBERIO_PG, see Pg.cs);
// the URL passed in stays the BaseUrl.
using Newtonsoft.Json;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase
{
    public class SupabaseOptions { }

    public class Client
    {
        private readonly Postgrest.Client _postgrest;

        public Client(string supabaseUrl, string supabaseKey, SupabaseOptions? options = null)
        {
            _postgrest = new Postgrest.Client(supabaseUrl.TrimEnd('/') + "/rest/v1")
            {
                // The signed-in user's token (here its id) becomes the JWT user of every request; its e-mail address,
                // which a real token carries as the claim "email", goes beside it.
                GetHeaders = () => new Dictionary<string, string>
                {
                    ["apikey"] = supabaseKey,
                    ["Authorization"] = "Bearer " + (Auth.CurrentSession?.AccessToken ?? supabaseKey),
                    ["X-Email"] = Auth.CurrentSession?.User?.Email ?? "",
                }
            };
        }

        public IPostgrestClient Postgrest => _postgrest;
        public Gotrue.Interfaces.IGotrueClient Auth { get; } = new Gotrue.GotrueClient();
        public Realtime.RealtimeClient Realtime { get; } = new();

        public IPostgrestTable<T> From<T>() where T : BaseModel, new() => _postgrest.Table<T>();

        public Task<BaseResponse> Rpc(string procedureName, object? parameters) => _postgrest.Rpc(procedureName, parameters);

        /// <summary>The function's result read with default JSON settings; default when it returns nothing.</summary>
        public async Task<T?> Rpc<T>(string procedureName, object? parameters)
        {
            var antwort = await Rpc(procedureName, parameters).ConfigureAwait(false);
            return string.IsNullOrEmpty(antwort.Content) ? default : JsonConvert.DeserializeObject<T>(antwort.Content);
        }
    }
}
