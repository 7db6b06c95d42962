/*
 * Shares one broker connection, a service container of handler instances, a listener and a client
 * across the test classes in the Bus collection. InitializeAsync builds them once and DisposeAsync
 * tears them down. The listener resolves handlers from Services, so tests reach the same instances
 * through Handler<T> and await what those handlers recorded. NewListener lets a test start another
 * listener, with its own container and queue, over the same connection and exchange.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.EventBus;
using NationalInstruments.SystemLink.EventBus.RabbitMQ;
using NationalInstruments.SystemLink.Logging;
using Xunit;

namespace EventBus.Tests
{
    /// <summary>
    /// Connection, listener and client joined as the example joins them, over the local broker.
    /// </summary>
    public sealed class Bus : IAsyncLifetime
    {
        public const string KnownKey = "known-key";
        public const string ExchangeName = "eventbus-tests";

        public static readonly ILogger Logger = new ConsoleLogger();

        /// <summary>
        /// Only KnownKey authenticates, as user-1 of org-1. The tests use any other key to get an
        /// AuthResult with no user.
        /// </summary>
        public static readonly IUserServicesClient Users =
            new StandInUserServicesClient(new Dictionary<string, (string, string)> { [KnownKey] = ("user-1", "org-1") });

        public DefaultRabbitMQPersistentConnection Connection { get; } = new DefaultRabbitMQPersistentConnection(Configuration(), Logger);

        public ServiceContainer Services { get; } = new ServiceContainer();

        public EventBusRabbitMQListener Listener { get; private set; }

        public EventBusRabbitMQClient Client { get; private set; }

        /// <summary>
        /// Returns a new object on each call, so a test can change its copy without touching the
        /// shared connection's settings. No exchange name is set here; the listener and client
        /// receive ExchangeName directly.
        /// </summary>
        public static AmqpConfiguration Configuration() => new AmqpConfiguration
        {
            Host = Environment.GetEnvironmentVariable("AMQP_HOST") ?? "localhost",
            Port = Environment.GetEnvironmentVariable("AMQP_PORT") ?? "5672",
            User = Environment.GetEnvironmentVariable("AMQP_USER") ?? "guest",
            Password = Environment.GetEnvironmentVariable("AMQP_PASSWORD") ?? "guest"
        };

        public EventBusRabbitMQListener NewListener(IServiceProvider services, string queueName) => new EventBusRabbitMQListener(
            Connection, Logger, new InMemoryEventBusSubscriptionsManager(), services, Users, ExchangeName, queueName);

        public T Handler<T>() => (T)Services.GetService(typeof(T));

        public async Task InitializeAsync()
        {
            // ShutdownHandler is not in this list, so only the shutdown test's own listener serves
            // its event.
            foreach (var type in new[] { typeof(SquareHandler), typeof(BroadcastHandler), typeof(EchoHandler), typeof(ErrorHandler),
                typeof(ResultHandler), typeof(BindingHandler), typeof(VoidHandler), typeof(TaskHandler) })
            {
                // Each handler is registered under its own type. Activator.CreateInstance needs
                // each type to have a parameterless constructor.
                Services.AddService(type, Activator.CreateInstance(type));
            }

            Listener = NewListener(Services, "eventbus-tests-listener");
            // Awaited before the client is created, so the handlers' subscriptions exist before
            // any test publishes.
            await Listener.InitializationCompleted;
            // The client gets a ten-second span. Tests that expect no reply pass a shorter timeout
            // to PublishRequest.
            Client = new EventBusRabbitMQClient(Connection, Logger, ExchangeName, "eventbus-tests-client", TimeSpan.FromSeconds(10));
        }

        public Task DisposeAsync()
        {
            // The client and listener are disposed before the connection they both use.
            Client.Dispose();
            Listener.Dispose();
            Connection.Dispose();
            return Task.CompletedTask;
        }
    }

    [CollectionDefinition(nameof(Bus))]
    public class BusCollection : ICollectionFixture<Bus>
    {
    }
}
