/*
 * Tests how the in-memory subscriptions manager builds a subscription from a handler type and how
 * it stores, finds and clears registered handlers by event name.
 */
using NationalInstruments.SystemLink.EventBus;
using Xunit;

namespace EventBus.Tests
{
    public class SubscriptionsManagerTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test starts with an empty
        /// manager and no registrations carry over.
        /// </summary>
        private readonly InMemoryEventBusSubscriptionsManager _manager = new InMemoryEventBusSubscriptionsManager();

        [Fact]
        public void SubscriptionIsCreatedFromTheHandlersAttributesAndHandleMethod()
        {
            var binding = _manager.CreateSubscription(typeof(BindingHandler));
            Assert.Equal("tests.binding", binding.EventAttribute.EventName);
            Assert.Equal(typeof(Number), binding.EventType);
            Assert.True(binding.HasResponse);
            Assert.Null(binding.AuthorizeAttribute);

            Assert.NotNull(_manager.CreateSubscription(typeof(SquareHandler)).AuthorizeAttribute);
            Assert.False(_manager.CreateSubscription(typeof(BroadcastHandler)).HasResponse);
        }

        [Fact]
        public void HandlersAreFoundOnceByTheirExactEventNameUntilCleared()
        {
            // SquareHandler is added twice, yet the lookup below expects a single entry, so
            // duplicate registrations must collapse into one.
            foreach (var type in new[] { typeof(SquareHandler), typeof(SquareHandler), typeof(BroadcastHandler) })
            {
                _manager.AddSubscription(type, _manager.CreateSubscription(type));
            }

            Assert.Equal(typeof(SquareHandler), Assert.Single(_manager.GetHandlersForEvent("tests.square")).HandlerType);
            // "tests" only prefixes the registered names, so an empty result shows lookup needs
            // the exact name.
            Assert.Empty(_manager.GetHandlersForEvent("tests"));

            _manager.Clear();
            Assert.Empty(_manager.GetHandlersForEvent("tests.square"));
        }
    }
}
