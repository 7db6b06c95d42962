using System;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Names the event that a handler class handles and, for a request handler, its response.
    /// A handler without a response name handles broadcasts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EventAttribute : Attribute
    {
        /// <param name="eventName">The event name, bound as the routing key.</param>
        /// <param name="responseName">The name of the response, for a request handler.</param>
        public EventAttribute(string eventName, string responseName = null)
        {
            EventName = eventName;
            ResponseName = responseName;
        }

        public string EventName { get; }

        public string ResponseName { get; }
    }
}
