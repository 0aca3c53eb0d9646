/*
 * Carries registration data: email and password, with a session id and refresh token, each
 * starting empty.
 */
namespace BribeRio.SharedModels.Requests
{
    public class RegisterRequest
    {
        public string Email { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;
        public string SessionID { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
    }
}
