// Stand-in for the user-services client's result, which no package registry serves: the user and
// org that an API key was authenticated as.
namespace NationalInstruments.SystemLink.Auth
{
    public class AuthResult
    {
        public User User { get; set; }

        public Org Org { get; set; }
    }
}
