// Stand-in for the Supabase.Gotrue package (sign-in service, not rebuilt): a sign-in holds a Session whose User is the
// JWT user of each table/RPC request. The user id is derived from the e-mail address (name-based, stable); the password
// is not checked here. Also the MFA types that ZweiFaktorLogik reads.
using System.Security.Cryptography;
using System.Text;

namespace Supabase.Gotrue
{
    public class User
    {
        public string? Id { get; set; }
        public string? Email { get; set; }
    }

    public class Session
    {
        public string? AccessToken { get; set; }
        public User? User { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public long ExpiresIn { get; set; } = 3600;
    }

    public class GotrueClient : Interfaces.IGotrueClient
    {
        public Session? CurrentSession { get; private set; }
        public User? CurrentUser => CurrentSession?.User;

        public Task<Session?> SignIn(string email, string password)
        {
            var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))).ToString();
            CurrentSession = new Session { AccessToken = id, User = new User { Id = id, Email = email } };
            return Task.FromResult<Session?>(CurrentSession);
        }

        public Task SignOut()
        {
            CurrentSession = null;
            return Task.CompletedTask;
        }
    }
}

namespace Supabase.Gotrue.Interfaces
{
    public interface IGotrueClient
    {
        Session? CurrentSession { get; }
        User? CurrentUser { get; }
        Task<Session?> SignIn(string email, string password);
        Task SignOut();
    }
}

namespace Supabase.Gotrue.Mfa
{
    public enum AuthenticatorAssuranceLevel { aal1, aal2 }

    public class Factor
    {
        public string? FactorType { get; set; }
        public string? Status { get; set; }
    }
}
