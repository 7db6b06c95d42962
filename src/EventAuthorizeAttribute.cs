using System;
using NationalInstruments.SystemLink.Auth;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Marks a handler class whose messages must carry an authenticated API key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EventAuthorizeAttribute : Attribute
    {
        /// <returns>True when the API key was authenticated as a user.</returns>
        public bool Authorize(AuthResult authResult)
        {
            return authResult?.User != null;
        }
    }
}
