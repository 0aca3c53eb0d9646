/*
 * Carries an access token, a refresh token and a password; each string starts empty.
 */
namespace BribeRio.SharedModels.Requests;

public class PasswordRecoveryRequest
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
