using System;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Used to connect to the SKYLINE platform to send requests or broadcasts.
    /// The AMQP connection is opened at the creation of the object and closed and released
    /// with its disposal.
    /// </summary>
    public interface IEventBusPublisher : IDisposable
    {
        /// <summary>
        /// Publishes a request event and waits for a response asynchronously.
        /// </summary>
        /// <typeparam name="TRequest"></typeparam>
        /// <typeparam name="TResponse"></typeparam>
        /// <param name="apiKey">API key to validate for the request.
        /// Event listeners/handlers can filter by API key.</param>
        /// <param name="eventName">Event routing key. It is of the form "technology.objectCategory.actionPerformed"
        /// ex: discovery.client.connect.
        /// </param>
        /// <param name="request">Request object. Body is serialized to JSON.</param>
        /// <param name="timeout">Optional timeout. If a response is not received
        /// within this amount of time, an EventError with error code -1000001 will be returned
        /// unless a response was already issued.</param>
        /// <returns>EventResult<typeparamref name="TResponse"/> containing either a result
        /// of type <typeparamref name="TResponse"/> or errors.</returns>
        Task<EventResult<TResponse>> PublishRequest<TRequest, TResponse>(
            string apiKey,
            string eventName,
            TRequest request,
            TimeSpan? timeout = default)
            where TRequest : class
            where TResponse : class;

        /// <summary>
        /// Publishes an event that no listener responds to.
        /// </summary>
        /// <typeparam name="TEvent"></typeparam>
        /// <param name="eventName">Event routing key. It is of the form "technology.objectCategory.actionPerformed"
        /// ex: discovery.client.connect.
        /// </param>
        /// <param name="event">Event object which the sender is broadcasting, not requesting.The body is serialized to JSON.</param>
        Task PublishBroadcast<TEvent>(
            string apiKey,
            string eventName,
            TEvent @event)
            where TEvent : class;
    }
}
