// Stand-in for the client of the user-services (sign-in) server, which no package registry serves:
// only the member that the event bus calls.
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.Auth
{
    public interface IUserServicesClient
    {
        /// <returns>The user (and org) that the API key belongs to; no user when it is unknown.</returns>
        Task<AuthResult> AuthAsync(string apiKey);
    }
}
