// Plain stand-in for the user-services (sign-in) server, which is not rebuilt here: answers from a
// table of API keys given to its constructor.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.Auth
{
    public class StandInUserServicesClient : IUserServicesClient
    {
        private readonly IReadOnlyDictionary<string, (string UserId, string OrgId)> _apiKeys;

        /// <param name="apiKeys">The user and org id of each known API key; the org id may be null.</param>
        public StandInUserServicesClient(IReadOnlyDictionary<string, (string UserId, string OrgId)> apiKeys)
        {
            _apiKeys = apiKeys;
        }

        /// <returns>An AuthResult with no user for an unknown, null or empty key.</returns>
        public Task<AuthResult> AuthAsync(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey) || !_apiKeys.TryGetValue(apiKey, out var ids))
            {
                return Task.FromResult(new AuthResult());
            }

            return Task.FromResult(new AuthResult
            {
                User = new User { Id = ids.UserId },
                Org = ids.OrgId == null ? null : new Org { Id = ids.OrgId }
            });
        }
    }
}
