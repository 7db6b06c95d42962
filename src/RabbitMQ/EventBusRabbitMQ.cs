using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NationalInstruments.SystemLink.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using Polly;
using Polly.Retry;

namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Utilities for the RabbitMQ implementation of the EventBus
    /// </summary>
    internal class EventBusRabbitMQ
    {
        public static readonly JsonSerializerOptions DefaultSerializerSettings = new JsonSerializerOptions() {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters =
            {
                new JsonStringEnumMemberConverter(),
                new SingleJsonConverter(),
                new DoubleJsonConverter()
            }
        };

        private const string SubscriptionKeyPrefix = "Skyline.";

        private const string ApiKeyPropertyName = "ApiKey";
        private const string CorrelationIdPropertyName = "CorrelationId";
        private const string MessageIdPropertyName = "MessageId";
        private const string OriginPropertyName = "Origin";
        private const string ReplyToPropertyName = "ReplyTo";
        private const string ErrorCodePropertyName = "ErrorCode";
        private const string ErrorInfoPropertyName = "ErrorInfo";
        private const string ErrorArgsPropertyName = "ErrorArgs{0}";

        /// <summary>
        /// Create an AsyncRetryPolicy for connecting to RabbitMQ
        /// </summary>
        /// <param name="logger">Used to report when a retry attempt is made</param>
        /// <returns>An AsyncRetryPolicy from the Polly library</returns>
        public static AsyncRetryPolicy GetConnectRetryPolicy(ILogger logger)
        {
            return Policy.Handle<SocketException>()
                .Or<BrokerUnreachableException>()
                .OrInner<AuthenticationFailureException>()
                .WaitAndRetryForeverAsync(
                    retryAttempt => GetNextWaitTimespan(retryAttempt),
                    (ex, time) =>
                    {
                        // Log inner exception details
                        if (ex.InnerException != null)
                        {
                            logger.LogInfo("RabbitMQ Client issue: (" + ex.InnerException.Message + ")");
                        }
                        logger.LogInfo($"RabbitMQ Client could not connect after {time.TotalSeconds}s ({ex.Message})");
                    }
                );
        }

        public static RetryPolicy GetPublishRetryPolicy(ILogger logger, string eventName)
        {
            // Polly syntax
            // https://github.com/App-vNext/Polly#wait-and-retry
            return Policy.Handle<BrokerUnreachableException>()
                .Or<SocketException>()
                .WaitAndRetry(
                    retryCount: 3,
                    sleepDurationProvider: retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                    onRetry: (ex, time) =>
                    {
                        logger.LogWarning($"Could not publish event: {eventName} after {time.TotalSeconds:n1}s ({ex.Message})");
                    }
                );
        }

        private static TimeSpan GetNextWaitTimespan(int retryAttempt)
        {
            var secondsToWait = Math.Pow(2, retryAttempt);
            var maxTimeToWait = TimeSpan.FromMinutes(5);
            return secondsToWait < maxTimeToWait.TotalSeconds ? TimeSpan.FromSeconds(secondsToWait) : maxTimeToWait;
        }

        /// <summary>
        /// Parses the headers of the RabbitMQ event into a Skyline event header.
        /// </summary>
        public static IntegrationEventHeader ParseEventHeaders(BasicDeliverEventArgs eventArgs)
        {

            return new IntegrationEventHeader
            {
                EventName = eventArgs.BasicProperties.Type,
                CorrelationId = eventArgs.BasicProperties.CorrelationId,
                ReplyTo = eventArgs.BasicProperties.ReplyTo
                    ?? GetLegacyReplyTo(eventArgs.BasicProperties),
                Persistent = eventArgs.BasicProperties.IsDeliveryModePresent() && eventArgs.BasicProperties.DeliveryMode == 2,
                ApiKey = GetApiKey(eventArgs.BasicProperties),
                RoutingKey = eventArgs.RoutingKey,
                EventError = GetEventError(eventArgs.BasicProperties),
                Origin = GetOrigin(eventArgs.BasicProperties)
            };
        }

        /// <summary>
        /// Sets up the basic properties of the integration event.
        /// This is to keep consistency between publishing events and publishing responses
        /// </summary>
        public static IBasicProperties CreateBasicProperties(IModel channel, IntegrationEventHeader header)
        {
            var basicProperties = channel.CreateBasicProperties();

            basicProperties.Type = header.EventName;
            // UInt64 Unix Epoch in seconds since 1/1/1970, UTC.
            basicProperties.Timestamp = new AmqpTimestamp(DateTimeOffset.Now.ToUnixTimeSeconds());
            basicProperties.MessageId = Guid.NewGuid().ToString();
            basicProperties.CorrelationId = header.CorrelationId ?? Guid.NewGuid().ToString();
            basicProperties.ContentType = MessageContentType.Json;
            basicProperties.Persistent = header.Persistent;
            basicProperties.ReplyTo = header.ReplyTo;

            basicProperties.Headers = new Dictionary<string, object>()
            {
                {ApiKeyPropertyName, header.ApiKey},
                {CorrelationIdPropertyName, basicProperties.CorrelationId}, // CorrelationId is already a property, but lets be consistent.
                {ErrorCodePropertyName, header.EventError?.Name ?? string.Empty},
                {ErrorInfoPropertyName, header.EventError?.Info ?? string.Empty},
                {MessageIdPropertyName, basicProperties.MessageId}, // MessageId is already a property, but lets be consistent.
                {ReplyToPropertyName, FormatLegacyReplyTo(basicProperties.ReplyTo)}, // FormatLegacyReplyTo is what allows interop with the API.
                {OriginPropertyName, header.Origin}
            };

            // Add all event error args into the header
            if (header.EventError?.Args != null)
            {
                for (int i = 0; i < header.EventError.Args.Count; i++)
                {
                    basicProperties.Headers.Add(string.Format(ErrorArgsPropertyName, i), header.EventError.Args[i]);
                }
            }

            return basicProperties;
        }

        /// <summary>
        /// Sets up a consistent SubscriptionKey from a queueName and responseName,
        /// Used for reply-to: property which must allow the response message to be routed back to the original caller.
        /// </summary>
        public static string GetResponseRoutingKeyBinding(string queueName, string responseName)
        {
            return SubscriptionKeyPrefix + queueName + "." + responseName;
        }

        public static string GetLegacyResponseRoutingKeyBinding(string replyTo)
        {
            return replyTo + ".*";
        }

        /// <summary>
        /// Prepends the SubscriptionKeyPrefix to the given event name.
        /// </summary>
        /// <param name="eventName"></param>
        private static string GetLegacyRoutingKey(string eventName)
        {
            return SubscriptionKeyPrefix + eventName;
        }

        private static string GetLegacyReplyTo(IBasicProperties properties)
        {
            return GetLegacyRoutingKey(GetHeaderProperty(properties, ReplyToPropertyName));
        }

        private static string GetApiKey(IBasicProperties properties)
        {
            return GetHeaderProperty(properties, ApiKeyPropertyName);
        }

        private static string GetOrigin(IBasicProperties properties)
        {
            return GetHeaderProperty(properties, OriginPropertyName);
        }

        /// <summary>
        /// Strips the "Skyline." prefix from the replyTo value, if present.
        /// </summary>
        private static string FormatLegacyReplyTo(string replyTo)
        {
            if (replyTo == null)
            {
                return null;
            }

            if (replyTo.StartsWith(SubscriptionKeyPrefix, StringComparison.Ordinal))
            {
                return replyTo.Substring(SubscriptionKeyPrefix.Length);
            }

            return replyTo;
        }

        public static EventError GetEventError(IBasicProperties properties)
        {
            var errorName = GetErrorCode(properties);

            if (!string.IsNullOrEmpty(errorName)) // Error from SL API
            {
                var errorInfo = GetErrorInfo(properties);
                var errorArgs = GetErrorArgs(properties);
                return new EventError.Builder()
                    .WithName(errorName)
                    .WithInfo(errorInfo)
                    .WithArgs(errorArgs.Any() ? errorArgs : null).Build();
            }

            return null;
        }

        // Reads the error code header
        private static string GetErrorCode(IBasicProperties properties)
        {
            return GetHeaderProperty(properties, ErrorCodePropertyName);
        }

        // Reads the error info header
        private static string GetErrorInfo(IBasicProperties properties)
        {
            return GetHeaderProperty(properties, ErrorInfoPropertyName);
        }

        // There is one header for each error arg. If the header does not exist, we are done reading args
        private static IEnumerable<string> GetErrorArgs(IBasicProperties properties)
        {
            var i = 0;
            while (true)
            {
                var errorArg = GetHeaderProperty(properties, string.Format(ErrorArgsPropertyName, i));
                if (string.IsNullOrEmpty(errorArg))
                {
                    yield break;
                }
                yield return errorArg;
                i++;
            }
        }

        /// <summary>
        /// Reads an arbitrary property from the RabbitMQ properties headers
        /// </summary>
        /// <param name="properties">The header to parse</param>
        /// <param name="propertyName">The name of the header property to read</param>
        /// <returns>String value of the property</returns>
        private static string GetHeaderProperty(IBasicProperties properties, string propertyName)
        {
            object value = null;
            properties.Headers?.TryGetValue(propertyName, out value);

            // As of RabbitMQ.Client 5.0.0/AMQP 0.9.1 headers only have byte[] as arguments,
            // see: https://www.rabbitmq.com/amqp-0-9-1-errata.html#section_29
            // this might change with future releases of AMQP
            return value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : null;
        }

        /// <summary>
        /// Reads the last part of a fully qualified event name (GetType().FullName),
        /// e.g. NationalInstruments.SystemLink.Testmonitor.Events.ProductCreated -> ProductCreated
        /// </summary>
        public static string GetEventName(string fullyQualifiedEventName)
        {
            return fullyQualifiedEventName.Split(".").Last();
        }
    }
}
