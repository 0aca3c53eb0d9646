/*
 * Binds the WebEbayFeedbackEntries table to a model that maps no columns.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace BribeRio.SharedModels.Web
{
    [Table("WebEbayFeedbackEntries")]
    public class WebEbayFeedbackEntry : BaseModel
    {

    }
}
