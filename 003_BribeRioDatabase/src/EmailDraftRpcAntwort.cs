/*
 * Defines the exception raised when a draft was changed or discarded elsewhere, carrying its key.
 * It also copies the fields the server returns after a draft RPC onto the local draft.
 */
using Newtonsoft.Json.Linq;
using BribeRio.SharedModels;

namespace BribeRio.Database
{
    public sealed class EmailDraftConflictException : Exception
    {
        public string DraftKey { get; }

        public EmailDraftConflictException(string draftKey)
            : base("The email draft was changed or discarded in another session.")
        {
            DraftKey = draftKey;
        }
    }

    public static class EmailDraftRpcAntwort
    {
        public static void Uebernehmen(EmailDraftModel entwurf, JObject antwort)
        {
            entwurf.ID = antwort.Value<int>("id");
            entwurf.Revision = antwort.Value<long>("revision");
            // user_id is copied only when it parses as a Guid. Otherwise the draft keeps its
            // current User_Id.
            if (Guid.TryParse(antwort["user_id"]?.ToString(), out Guid benutzerId)) entwurf.User_Id = benutzerId;
            entwurf.UpdatedAt = antwort.Value<DateTime>("updated_at");
        }
    }
}
