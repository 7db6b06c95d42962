// Stand-in for the user-services client's user, which no package registry serves.
namespace NationalInstruments.SystemLink.Auth
{
    public class User
    {
        public string Id { get; set; }
    }
}
