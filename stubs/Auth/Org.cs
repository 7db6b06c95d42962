// Stand-in for the user-services client's org, which no package registry serves.
namespace NationalInstruments.SystemLink.Auth
{
    public class Org
    {
        public string Id { get; set; }
    }
}
