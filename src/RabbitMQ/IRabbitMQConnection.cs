/*
 * Wraps a single shared RabbitMQ connection from which callers open channels. The listener checks
 * IsConnected, calls TryConnect only when it is false, and then calls CreateModel to get each
 * channel, all inside a retry policy. Disposal releases the shared connection.
 */
using RabbitMQ.Client;
using System;

namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Provides app-level singleton connection for a RabbitMQ connection factory.
    /// </summary>
    /// <remarks>
    /// This connection is created from the App Startup. It is used by all <see cref="IEventBusPublisher"/>'s and
    /// <see cref="IEventBusListener"/>'s and results in one TCP connection with potentially multiple channels.
    /// (https://www.rabbitmq.com/resources/specs/amqp0-9-1.pdf "connection"/"connection.open" and "channel".)
    /// The general advice is to use up to 10 channels per (service) connection.
    /// (https://www.rabbitmq.com/api-guide.html#connection-and-channel-lifespan )
    /// </remarks>
    public interface IRabbitMQConnection : IDisposable
    {
        bool IsConnected { get; }

        bool TryConnect();

        IModel CreateModel();
    }
}
