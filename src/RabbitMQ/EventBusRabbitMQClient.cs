using NationalInstruments.SystemLink.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Uses <see cref="DefaultRabbitMQPersistentConnection"/> to publish messages.
    ///
    /// Keeps track of publisherChannel and consumerChannel.
    /// For requests, every pending invocation is tracked by its correlation id
    /// until its response arrives.
    /// </summary>
    public class EventBusRabbitMQClient : IEventBusPublisher, IDisposable
    {
        private readonly IRabbitMQConnection _connection;
        private readonly ILogger _logger;

        private readonly string _exchangeName, _queueName;

        private readonly TimeSpan _defaultTimeout;
        private readonly JsonSerializerOptions _serializerSettings;

        private IModel _consumerChannel;
        private IModel _publisherChannel;
        private bool _disposed;

        // Indicate when the consume and publish channels are ready for use
        private TaskCompletionSource<bool> _isInitialized = new TaskCompletionSource<bool>();

        /// <summary>
        /// This is used to lookup a pending request sent to rabbitMQ thru PublishRequest
        /// and, in a multithreaded environment, route response containing CorrelationId to PublishingRequest client thread instance.
        /// </summary>
        ConcurrentDictionary<string, TaskCompletionSource<EventResult>> _pendingRequests = new ConcurrentDictionary<string, TaskCompletionSource<EventResult>>();

        /// <summary>
        /// Creates the client and starts initializing its channels in the background.
        /// </summary>
        /// <param name="connection">The RabbitMQ connection used to create channels</param>
        /// <param name="logger">The logger</param>
        /// <param name="exchangeName">Usually 'niskyline', which is also the default</param>
        /// <param name="queueName">The queue this client consumes responses from</param>
        /// <param name="defaultTimeout">total amount of time a function invocation or request (from this client) can take</param>
        /// <param name="serializerSettings">JSON serializer options; defaults are used when null</param>
        public EventBusRabbitMQClient(
            IRabbitMQConnection connection,
            ILogger logger,
            string exchangeName,
            string queueName,
            TimeSpan? defaultTimeout = null,
            JsonSerializerOptions serializerSettings = null)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _exchangeName = exchangeName ?? "niskyline";
            _queueName = queueName;
            _defaultTimeout = defaultTimeout ?? TimeSpan.FromSeconds(60);
            _serializerSettings = serializerSettings ?? EventBusRabbitMQ.DefaultSerializerSettings;

            InitializeAsync();
        }

        /// <summary>
        /// Initializes the publish channel and consume channel in the background.
        /// 
        /// Typical usage: await WaitForConnection()
        /// </summary>
        private void InitializeAsync()
        {

            Task.Run(async () =>
            {
                _consumerChannel = await CreateChannelWithRetryForever("consumer").ConfigureAwait(false);
                _publisherChannel = await CreateChannelWithRetryForever("publisher").ConfigureAwait(false);


                InitializeConsumerChannel(_consumerChannel, _exchangeName, _queueName);
                StartBasicConsume(_consumerChannel, _queueName);

                _isInitialized.SetResult(true);
            }).ContinueWith(task => _isInitialized.SetException(task.Exception.InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Uses a retry policy to wait for connectivity to RabbitMQ.
        /// Initializes a RabbitMQ channel and returns it.
        /// </summary>
        private Task<IModel> CreateChannelWithRetryForever(string channelType)
        {
            _logger.LogInfo("EventBusRabbitMQClient: Creating RabbitMQ channel for '" + channelType + "'");
            var retryPolicy = EventBusRabbitMQ.GetConnectRetryPolicy(_logger);

            return retryPolicy.ExecuteAsync(() =>
            {
                if (!_connection.IsConnected)
                {
                    _connection.TryConnect();
                }

                return Task.FromResult(_connection.CreateModel());
            });
        }

        /// <summary>
        /// https://www.rabbitmq.com/api-guide.html
        /// </summary>
        private static void InitializeConsumerChannel(IModel channel, string exchangeName, string queueName)
        {
            channel.ExchangeDeclare(
                exchangeName,
                type: "topic", // Hard coded, since SL API is consuming topic based messages
                durable: true,
                autoDelete: false);

            channel.QueueDeclare(
                queueName,
                durable: false,
                exclusive: false,
                autoDelete: true);

            // limit the number of unacknowledged messages delivered to this consumer
            // see: https://www.rabbitmq.com/consumer-prefetch.html
            // Also useful: https://www.rabbitmq.com/tutorials/amqp-concepts.html#channels
            channel.BasicQos(
                prefetchSize: 0,
                prefetchCount: 100,
                global: false);
        }

        private void StartBasicConsume(IModel channel, string queueName)
        {
            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += Consumer_Received;

            channel.BasicConsume(queue: queueName, autoAck: true, consumer: consumer);
        }

        /// <summary>
        /// Publishes a request to RabbitMQ and waits for its response.
        /// </summary>
        public async Task<EventResult<TResponse>> PublishRequest<TRequest, TResponse>(
            string apiKey,
            string eventName,
            TRequest request,
            TimeSpan? timeout = null)
            where TRequest : class
            where TResponse : class
        {
            await WaitForConnection().ConfigureAwait(false);

            var responseRoutingKeyBinding = EventBusRabbitMQ.GetResponseRoutingKeyBinding(_queueName, typeof(TResponse).Name);
            var legacyReplyToRoutingKeyBinding = EventBusRabbitMQ.GetLegacyResponseRoutingKeyBinding(responseRoutingKeyBinding);

            var header = new IntegrationEventHeader()
            {
                EventName = EventBusRabbitMQ.GetEventName(eventName),
                RoutingKey = eventName,
                CorrelationId = Guid.NewGuid().ToString(),
                ReplyTo = responseRoutingKeyBinding,
                ApiKey = apiKey,
                Origin = _queueName
            };

            lock (_consumerChannel)
            {
                // Bind the response routing key so the response is delivered to this client's queue
                _consumerChannel.QueueBind(_queueName, _exchangeName, responseRoutingKeyBinding);

                // Support RPC services that send back a legacy ID formatted correlationid.
                _consumerChannel.QueueBind(_queueName, _exchangeName, legacyReplyToRoutingKeyBinding);
            }

            var requestCompletionSource = new TaskCompletionSource<EventResult>();
            _pendingRequests.AddOrUpdate(header.CorrelationId, requestCompletionSource, (_, _) => requestCompletionSource);

            try
            {
                // Send request to rabbitmq
                Publish(new IntegrationEvent(request, header));

                // Wait for the response
                var responseTimeout = timeout ?? _defaultTimeout;

                if (await Task.WhenAny(requestCompletionSource.Task, Task.Delay(responseTimeout)).ConfigureAwait(false) != requestCompletionSource.Task)
                {
                    throw new OperationCanceledException($"Did not get response within timeout of {responseTimeout.TotalSeconds}s");
                }

                var result = requestCompletionSource.Task.Result;
                var response = (result.Result as string).Length > 0
                    ? JsonSerializer.Deserialize<TResponse>((string)result.Result, _serializerSettings)
                    : default;
                    
                return new EventResult<TResponse>
                {
                    Result = response,
                    Error = result.Error
                };
            }
            finally
            {
                // Failsafe removal in case timeout/Exception occurs
                _pendingRequests.TryRemove(header.CorrelationId, out _);
            }
        }

        /// <summary>
        /// Publishing message to RabbitMQ
        /// </summary>
        private void Publish(IntegrationEvent @event)
        {
            var message = JsonSerializer.Serialize(@event.Body, _serializerSettings);
            var body = Encoding.UTF8.GetBytes(message);

            lock (_publisherChannel)
            {
                IBasicProperties basicProperties = EventBusRabbitMQ.CreateBasicProperties(_publisherChannel, @event.Header);

                // exchange, routingKey, mandatory, basicProperties, body

                _publisherChannel.BasicPublish(_exchangeName, @event.Header.RoutingKey, false, basicProperties, body);
            }
        }

        /// <summary>
        /// Publishes asynchronously event to RabbitMQ. A request is sent, but no result is returned
        /// </summary>
        /// <seealso cref="PublishRequest{TRequest,TResponse}(string,string,TRequest,Nullable{TimeSpan})"/>
        public async Task PublishBroadcast<TEvent>(
            string apiKey,
            string eventName,
            TEvent @event
            ) where TEvent : class
        {
            await WaitForConnection().ConfigureAwait(false);

            var header = new IntegrationEventHeader()
            {
                EventName = EventBusRabbitMQ.GetEventName(eventName),
                RoutingKey = eventName,
                CorrelationId = Guid.NewGuid().ToString(),
                ApiKey = apiKey,
                Origin = _queueName
            };

            Publish(new IntegrationEvent(@event, header));
        }

        /// <summary>
        /// Callback for consumption of RabbitMQ messages, these are responses for requests from this client
        /// only (due to :_consumerChannel.QueueBind:)
        /// </summary>
        private Task Consumer_Received(object sender, BasicDeliverEventArgs eventArgs)
        {
            var message = Encoding.UTF8.GetString(eventArgs.Body.Span);

            try
            {
                var errorHeader = EventBusRabbitMQ.GetEventError(eventArgs.BasicProperties);

                // Find the pending request by its correlation id and complete it with the response
                string correlationId = eventArgs.BasicProperties.CorrelationId;

                if (_pendingRequests.TryGetValue(correlationId, out TaskCompletionSource<EventResult> requestCompletionSource))
                {
                    requestCompletionSource.SetResult(new EventResult { Result = message, Error = errorHeader });
                }
                else
                {
                    _logger.LogInfo("Unexpected response message received. Request might have timed out: " + message);
                }

                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                _logger.LogError($"Error processing message {message}: {e}.");
                return Task.CompletedTask;
            }
        }

        private async Task WaitForConnection()
        {
            // WhenAny is used to enable a timeout on a Task which is uncancelable
            if (await Task.WhenAny(_isInitialized.Task, Task.Delay(30000)).ConfigureAwait(false) != _isInitialized.Task)
            {
                throw new OperationCanceledException("Connection could not be estalished within 30 seconds");
            }

            // Rethrows the cause when the initialization failed
            await _isInitialized.Task.ConfigureAwait(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _consumerChannel?.Dispose();
            _publisherChannel?.Dispose();
            _disposed = true;
        }
    }
}
