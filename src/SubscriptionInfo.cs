using System;
using System.Reflection;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// What the listener needs to dispatch an event to a handler class.
    /// </summary>
    public class SubscriptionInfo
    {
        public Type HandlerType { get; set; }

        /// <summary>
        /// The handler's public Handle method.
        /// </summary>
        public MethodInfo HandleMethod { get; set; }

        /// <summary>
        /// The type that the message body is read as.
        /// </summary>
        public Type EventType { get; set; }

        public EventAttribute EventAttribute { get; set; }

        /// <summary>
        /// Null when the handler class has none.
        /// </summary>
        public EventAuthorizeAttribute AuthorizeAttribute { get; set; }

        public bool HasResponse => !string.IsNullOrEmpty(EventAttribute?.ResponseName);
    }
}
