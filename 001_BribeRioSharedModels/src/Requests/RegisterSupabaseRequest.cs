/*
 * Holds only an email and password for registration, both starting empty.
 */
namespace BribeRio.SharedModels.Requests
{
    public class RegisterSupabaseRequest
    {
        public string Email { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;
    }
}
