/*
 * Holds sign-in data: email, password and session id, plus an access token, refresh token and
 * expiry count.
 */
namespace BribeRio.SharedModels.Requests
{
    public sealed class LoginSupabaseRequest
    {
        /// <summary>
        /// Strings default to empty, not null.
        /// </summary>
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string SessionID { get; set; } = string.Empty;

        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public long ExpiresIn { get; set; }
    }
}
