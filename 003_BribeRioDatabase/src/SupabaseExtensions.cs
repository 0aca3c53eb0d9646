/*
 * Computes the UTC moment a Gotrue session expires, from its creation time plus its lifetime in
 * seconds.
 */
using Supabase.Gotrue;
using System;
using Supabase.Gotrue.Interfaces;

namespace BribeRio.Database
{
    public static class SupabaseExtensions
    {
        public static DateTimeOffset GetExpiresAtUtc(this Session session)
        {
            // CreatedAt is taken as UTC via a zero offset. For example, a creation time of 12:00
            // with an ExpiresIn of 3600 gives 13:00 +00:00.
            return new DateTimeOffset(session.CreatedAt, TimeSpan.Zero)
                    .AddSeconds(session.ExpiresIn);
        }
    }
}
