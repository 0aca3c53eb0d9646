/*
 * Carries login credentials and session values: email, password, session ID, access and refresh
 * tokens, plus ExpiresIn.
 */
namespace BribeRio.SharedModels.Requests;


public sealed class LoginSupabaseRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string SessionID { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public long ExpiresIn { get; set; }
}
