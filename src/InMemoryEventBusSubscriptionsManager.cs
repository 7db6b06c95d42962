/*
 * Stores subscriptions in a two-level concurrent map, keyed first by event name and then by
 * handler type. It also builds each SubscriptionInfo by reflection from a handler type's Handle
 * method and its attributes. The EventAttribute that CreateSubscription reads is the one
 * AddSubscription dereferences for the key, so AddSubscription needs it to be non-null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NationalInstruments.SystemLink.Auth;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Keeps the subscriptions in memory, for one process. Safe to read while deliveries run at once.
    /// </summary>
    public class InMemoryEventBusSubscriptionsManager : IEventBusSubscriptionsManager
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<Type, SubscriptionInfo>> _subscriptions =
            new ConcurrentDictionary<string, ConcurrentDictionary<Type, SubscriptionInfo>>();

        public void AddSubscription(Type type, SubscriptionInfo subscription)
        {
            // Adding the same handler type twice under one event name replaces the earlier entry.
            // Different handler types under one name are all kept.
            _subscriptions.GetOrAdd(subscription.EventAttribute.EventName, _ => new ConcurrentDictionary<Type, SubscriptionInfo>())[type] = subscription;
        }

        public IEnumerable<SubscriptionInfo> GetHandlersForEvent(string eventName)
        {
            // An event name with no subscriptions yields an empty sequence rather than null.
            return _subscriptions.TryGetValue(eventName, out var handlers)
                ? handlers.Values
                : Enumerable.Empty<SubscriptionInfo>();
        }

        /// <summary>
        /// The event type is that of the first parameter of Handle that is neither an
        /// <see cref="AuthResult"/> nor named apiKey.
        /// </summary>
        public SubscriptionInfo CreateSubscription(Type type)
        {
            // GetMethod by name finds only public methods and throws AmbiguousMatchException when
            // Handle is overloaded.
            var handleMethod = type.GetMethod("Handle");
            // Example: for Handle(AuthResult authResult, string apiKey, Number request, string
            // suffix), the first two parameters are skipped and Number becomes the event type. A
            // Handle whose only parameters are of those two kinds leaves EventType null.
            var eventParameter = handleMethod.GetParameters().FirstOrDefault(parameter =>
                parameter.ParameterType != typeof(AuthResult)
                && !string.Equals(parameter.Name, "apiKey", StringComparison.OrdinalIgnoreCase));

            return new SubscriptionInfo
            {
                HandlerType = type,
                HandleMethod = handleMethod,
                EventType = eventParameter?.ParameterType,
                EventAttribute = type.GetCustomAttribute<EventAttribute>(),
                AuthorizeAttribute = type.GetCustomAttribute<EventAuthorizeAttribute>()
            };
        }

        public void Clear()
        {
            _subscriptions.Clear();
        }
    }
}
