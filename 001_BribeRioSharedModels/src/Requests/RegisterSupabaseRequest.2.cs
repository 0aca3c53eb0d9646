/*
 * Email and password only; both start as empty strings.
 */
namespace BribeRio.SharedModels.Requests;

public class RegisterSupabaseRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
