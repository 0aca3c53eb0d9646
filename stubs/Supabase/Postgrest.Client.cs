// Stand-in for the Supabase.Postgrest package: the client and table interfaces, the client (BaseUrl, Options, headers,
// Rpc) and IGettableHeaders of Supabase.Core. Requests run on the local PostgreSQL (see Pg.cs), not over HTTP.
using System.Linq.Expressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Core.Interfaces
{
    public interface IGettableHeaders
    {
        Func<Dictionary<string, string>>? GetHeaders { get; set; }
    }
}

namespace Supabase.Postgrest.Interfaces
{
    public interface IPostgrestClient : Core.Interfaces.IGettableHeaders
    {
        string BaseUrl { get; }
        ClientOptions Options { get; }
    }

    public interface IPostgrestTable<T> where T : BaseModel, new()
    {
        IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate);
        IPostgrestTable<T> Filter<TCriterion>(string columnName, Operator op, TCriterion? criterion);
        IPostgrestTable<T> Not<TCriterion>(string columnName, Operator op, TCriterion? criterion);
        IPostgrestTable<T> Or(List<IPostgrestQueryFilter> filters);
        IPostgrestTable<T> Order(Expression<Func<T, object>> keySelector, Ordering ordering, NullPosition nullPosition = NullPosition.First);
        IPostgrestTable<T> Order(string column, Ordering ordering, NullPosition nullPosition = NullPosition.First);
        IPostgrestTable<T> Limit(int limit, string? foreignTableName = null);
        IPostgrestTable<T> Range(int from, int to);
        IPostgrestTable<T> Select(string columnQuery);
        IPostgrestTable<T> Set(Expression<Func<T, object>> keySelector, object? value);
        Task<ModeledResponse<T>> Get(CancellationToken cancellationToken = default);
        Task<T?> Single(CancellationToken cancellationToken = default);
        Task<int> Count(CountType type, CancellationToken cancellationToken = default);
        Task<ModeledResponse<T>> Insert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default);
        Task<ModeledResponse<T>> Insert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default);
        Task<ModeledResponse<T>> Upsert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default);
        Task<ModeledResponse<T>> Upsert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default);
        Task<ModeledResponse<T>> Update(QueryOptions? options = null, CancellationToken cancellationToken = default);
        Task<ModeledResponse<T>> Update(T model, QueryOptions? options = null, CancellationToken cancellationToken = default);
        Task Delete(QueryOptions? options = null, CancellationToken cancellationToken = default);
    }
}

namespace Supabase.Postgrest
{
    public partial class Client : Interfaces.IPostgrestClient
    {
        public Client(string baseUrl, ClientOptions? options = null)
        {
            BaseUrl = baseUrl; Options = options ?? new ClientOptions();
        }

        public string BaseUrl { get; }
        public ClientOptions Options { get; }
        public Func<Dictionary<string, string>>? GetHeaders { get; set; }

        public Interfaces.IPostgrestTable<T> Table<T>() where T : BaseModel, new()
            => new Table<T>(BaseUrl, SerializerSettings(Options), Options) { GetHeaders = GetHeaders };

        /// <summary>Calls the function of that name whose arguments match the given names; Content is its result as JSON.</summary>
        public async Task<BaseResponse> Rpc(string procedureName, object? parameters)
        {
            var argumente = parameters == null ? new JObject()
                : JObject.Parse(JsonConvert.SerializeObject(parameters, SerializerSettings(Options)));
            // The call runs as one local transaction through Pg.Ausfuehren with no cancellation
            // token, where the library posts to the rpc endpoint over HTTP. A PostgreSQL error
            // surfaces as a PostgrestException, and on success ResponseMessage is always a fixed
            // 200 OK rather than a real server response.
            var inhalt = await Pg.Ausfuehren(GetHeaders, con => Pg.Rpc(con, Options.Schema, procedureName, argumente), default)
                .ConfigureAwait(false);
            return new BaseResponse { Content = inhalt, ResponseMessage = new HttpResponseMessage(System.Net.HttpStatusCode.OK) };
        }
    }
}
