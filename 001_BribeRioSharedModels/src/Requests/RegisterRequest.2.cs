/*
 * Registration data: email, password, session ID and refresh token, each starting as an empty
 * string.
 */
namespace BribeRio.SharedModels.Requests;

public class RegisterRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string SessionID { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
}
