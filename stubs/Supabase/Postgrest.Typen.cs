// Stand-in for the Supabase.Postgrest package: enums, attributes, filters, options, responses, exception and the
// model base class that 001's models and 003's repositories use (see README.md, "Stand-ins").
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;

namespace Supabase.Postgrest.Constants
{
    /// <summary>
    /// Only these ten operators exist here; the library's Operator also has others, such as
    /// Contains, Overlap and the full-text search operators.
    /// </summary>
    public enum Operator { Equals, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Like, ILike, In, Is }
    public enum Ordering { Ascending, Descending }
    public enum NullPosition { First, Last }
    /// <summary>
    /// Only Exact exists here; the library also offers Planned and Estimated.
    /// </summary>
    public enum CountType { Exact }
}

namespace Supabase.Postgrest.Interfaces
{
    public interface IPostgrestQueryFilter
    {
        string Property { get; }
        Operator Op { get; }
        object? Criterion { get; }
    }
}

namespace Supabase.Postgrest
{
    /// <summary>One filter term (column, operator, value), e.g. inside Or.</summary>
    public class QueryFilter : IPostgrestQueryFilter
    {
        public QueryFilter(string property, Operator op, object? criterion)
        {
            Property = property; Op = op; Criterion = criterion;
        }
        public string Property { get; }
        public Operator Op { get; }
        public object? Criterion { get; }
    }

    public class QueryOptions
    {
        public enum ReturnType { Minimal, Representation }
        public ReturnType Returning { get; set; } = ReturnType.Representation;
        /// <summary>Comma-separated conflict columns for Upsert.</summary>
        public string? OnConflict { get; set; }
    }

    public class ClientOptions
    {
        public string Schema { get; set; } = "public";
    }
}

namespace Supabase.Postgrest.Models
{
    /// <summary>
    /// Empty here, unlike the library's BaseModel, which also carries members such as the primary
    /// key lookup and Update and Delete calls on the model itself.
    /// </summary>
    public class BaseModel { }
}

namespace Supabase.Postgrest.Responses
{
    public class BaseResponse
    {
        public string? Content { get; set; }
        public HttpResponseMessage? ResponseMessage { get; set; }
    }

    public class ModeledResponse<T> : BaseResponse where T : Models.BaseModel, new()
    {
        public List<T> Models { get; set; } = new();
        public T? Model => Models.FirstOrDefault();
    }
}

namespace Supabase.Postgrest.Exceptions
{
    /// <summary>A failed request; Message and Content hold the PostgREST error JSON.</summary>
    public class PostgrestException : Exception
    {
        public PostgrestException(string content) : base(content) { Content = content; }
        public string? Content { get; }
    }
}

namespace Supabase.Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute([CallerMemberName] string? columnName = null, NullValueHandling nullValueHandling = NullValueHandling.Include,
            bool ignoreOnInsert = false, bool ignoreOnUpdate = false)
        {
            ColumnName = columnName!; NullValueHandling = nullValueHandling;
            IgnoreOnInsert = ignoreOnInsert; IgnoreOnUpdate = ignoreOnUpdate;
        }
        public string ColumnName { get; }
        public NullValueHandling NullValueHandling { get; set; }
        public bool IgnoreOnInsert { get; }
        public bool IgnoreOnUpdate { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute([CallerMemberName] string? columnName = null, bool shouldInsert = false)
        {
            ColumnName = columnName!; ShouldInsert = shouldInsert;
        }
        public string ColumnName { get; }
        public bool ShouldInsert { get; }
    }

    /// <summary>A related model; neither written nor embedded here.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ReferenceAttribute : Attribute
    {
        public ReferenceAttribute(Type model, bool includeInQuery = true, bool useInnerJoin = true, string? columnName = null)
        {
            Model = model; IncludeInQuery = includeInQuery; UseInnerJoin = useInnerJoin; ColumnName = columnName;
        }
        public Type Model { get; }
        public bool IncludeInQuery { get; }
        public bool UseInnerJoin { get; }
        public string? ColumnName { get; }
    }
}
