/*
 * A registry that maps event names to handler subscriptions. The listener calls CreateSubscription
 * to build a SubscriptionInfo from a handler type, binds the queue, then stores it with
 * AddSubscription; on each delivery, GetHandlersForEvent looks up subscriptions by routing key.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Registers handlers for various event names and handles the persisting of the
    /// subscriptions.
    /// </summary>
    public interface IEventBusSubscriptionsManager
    {

        void AddSubscription(Type type, SubscriptionInfo subscription);

        /// <summary>
        /// Gets all the subscriptions that is linked to a certain event name
        /// </summary>
        /// <param name="eventName"></param>
        /// <returns>List of the handler's subscriptions</returns>
        IEnumerable<SubscriptionInfo> GetHandlersForEvent(string eventName);

        /// <returns>SubscriptionInfo for the event handler's type.</returns>
        SubscriptionInfo CreateSubscription(Type type);

        /// <summary>
        /// Removes all subscriptions.
        /// </summary>
        void Clear();
    }
}
