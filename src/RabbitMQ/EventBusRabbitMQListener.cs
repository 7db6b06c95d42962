/*
 * Consumes messages from a RabbitMQ topic exchange, authenticates each message's API key, runs the
 * handler classes found by reflection, and publishes any handler reply to the sender's reply-to
 * routing key. The constructor starts InitializeAsync, which opens a consumer channel and a
 * publisher channel with endless retry, declares the exchange and queue, binds every handler's
 * event name, and only then starts consuming. Each delivery flows from Consumer_Received through
 * ProcessEvent, DispatchEvent and HandleEvent to PublishResponseIfNeeded. The subscriptions
 * manager holds the handler registry that both registration and dispatch use. The publisher
 * channel is shared by replies that may be sent at the same time, so publishing takes a lock on
 * it.
 */
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using Polly;
using Polly.Retry;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Implements <see cref="IEventBusListener"/> using RabbitMQ.
    /// Handles connection and channel creation, message consuming and publishing responses.
    /// </summary>
    public class EventBusRabbitMQListener : IEventBusListener
    {
        private readonly IRabbitMQConnection _connection;
        private readonly IEventBusSubscriptionsManager _eventSubscriptionsManager;
        private readonly IUserServicesClient _userServicesClient;
        private readonly ILogger _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly string _exchangeName;
        private readonly string _queueName;
        private readonly JsonSerializerOptions _serializerSettings;
        /// <summary>
        /// Both channels are assigned only inside InitializeAsync and stay null until it reaches
        /// them, which is why Shutdown and Dispose use null-conditional calls.
        /// </summary>
        private IModel _consumerChannel;
        private IModel _publisherChannel;
        private bool _disposed;

        /// <summary>
        /// Task of the startup sequence the constructor starts; awaiting it shows when consuming
        /// has begun, and any exception from channel setup or handler registration surfaces here
        /// instead of from the constructor.
        /// </summary>
        public Task InitializationCompleted { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventBusRabbitMQListener"/> class.
        /// </summary>
        /// <param name="connection">App-level singleton <see cref="IRabbitMQConnection"/>
        /// that ensures only one connection is created for all connection needs for the app
        /// (not just RabbitMQ but all other message systems.)</param>
        /// <param name="logger">Logger service.</param>
        /// <param name="subscriptionsManager">Subscriptions manager.</param>
        /// <param name="serviceProvider">App-level singleton <see cref="IServiceProvider"/>
        /// of registered services at the app level.</param>
        /// <param name="userServicesClient">Single <see cref="IUserServicesClient"/>
        /// to authenticate an API key.</param>
        /// <param name="exchangeName">Cluster-level exchange name.
        /// Defaults to "niskyline".</param>
        /// <param name="queueName">Instance-level queue name.</param>
        /// <param name="serializerSettings">JsonSerializerOptions for serialization of
        /// the body of the message.</param>
        public EventBusRabbitMQListener(
            IRabbitMQConnection connection,
            ILogger logger,
            IEventBusSubscriptionsManager subscriptionsManager,
            IServiceProvider serviceProvider,
            IUserServicesClient userServicesClient,
            string exchangeName,
            string queueName,
            JsonSerializerOptions serializerSettings = null)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _eventSubscriptionsManager = subscriptionsManager ?? throw new ArgumentNullException(nameof(subscriptionsManager));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _userServicesClient = userServicesClient ?? throw new ArgumentNullException(nameof(userServicesClient));
            // A null exchange name falls back to "niskyline"; the queue name has no fallback and
            // is stored as given.
            _exchangeName = exchangeName ?? "niskyline";
            _queueName = queueName;
            _serializerSettings = serializerSettings ?? EventBusRabbitMQ.DefaultSerializerSettings;
            // The constructor does not wait for initialization, so the object is returned before
            // its channels exist; every field above is assigned first because InitializeAsync
            // reads them.
            InitializationCompleted = InitializeAsync();
        }

        /// <inheritdoc/>
        public bool IsConnected => _connection.IsConnected;

        /// <inheritdoc/>
        public void Shutdown()
        {
            // Closing the channels stops delivery and reply publishing but leaves the shared
            // connection open; there is no restart, since InitializeAsync is only called from the
            // constructor.
            _consumerChannel?.Close();
            _publisherChannel?.Close();
        }

        private async Task InitializeAsync()
        {
            // The order matters: both channels must exist before the queue is declared and bound,
            // and handlers must be registered before StartBasicConsume so that the first
            // deliveries already find their subscriptions.
            _consumerChannel = await CreateChannelWithRetryForever("consumer").ConfigureAwait(false);
            _publisherChannel = await CreateChannelWithRetryForever("publisher").ConfigureAwait(false);
            InitializeConsumerChannel(_consumerChannel, _exchangeName, _queueName);
            RegisterHandlers();
            StartBasicConsume();
        }

        /// <summary>
        /// Attempts to create a RabbitMQ IModel.
        /// Uses a Polly retry policy to identify what RabbitMQ errors should cause reties.
        /// The retry policy will retry forever.
        /// Reference: https://github.com/dotnet-architecture/eShopOnContainers/tree/dev/src/BuildingBlocks/EventBusRabbitMQ
        /// </summary>
        private Task<IModel> CreateChannelWithRetryForever(string channelType)
        {
            _logger.LogInfo($"EventBusRabbitMQListener: Creating RabbitMQ channel for '{channelType}'");
            // The retry policy wraps the whole lambda, so a failure in TryConnect or CreateModel
            // is retried; the shared connection is reconnected only when IsConnected reports
            // false.
            return EventBusRabbitMQ.GetConnectRetryPolicy(_logger).ExecuteAsync(() =>
            {
                if (!_connection.IsConnected)
                {
                    _connection.TryConnect();
                }

                return Task.FromResult(_connection.CreateModel());
            });
        }

        private static void InitializeConsumerChannel(IModel channel, string exchangeName, string queueName)
        {
            // The topic exchange is durable, but the queue is non-durable and auto-deleted once
            // its last consumer goes away, so messages are not kept for this instance across
            // restarts; prefetch is limited to 100 messages per consumer.
            channel.ExchangeDeclare(exchangeName, type: "topic", durable: true);
            channel.QueueDeclare(queue: queueName, durable: false, exclusive: false, autoDelete: true);
            channel.BasicQos(prefetchSize: 0, prefetchCount: 100, global: false);
        }

        /// <summary>
        /// Only concrete subclasses of BaseIntegrationRequestHandler that expose a public method
        /// named Handle are registered, and only from assemblies already loaded into the AppDomain
        /// when this runs.
        /// </summary>
        private void RegisterHandlers()
        {
            // Get all classes that it is a BaseIntegrationRequestHandler
            var allHandlers = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.IsSubclassOf(typeof(BaseIntegrationRequestHandler)))
                .Where(type => !type.IsAbstract)
                .Where(type => type.GetMethod("Handle") != null);

            // Retrieve information from its attributes and do the subscriptions
            foreach (var eventHandler in allHandlers)
            {
                RegisterHandler(eventHandler);
            }
        }

        private void RegisterHandler(Type eventHandler)
        {
            // CreateSubscription builds the SubscriptionInfo from the handler type; its event
            // attribute supplies the event name that becomes the binding key.
            var subscription = _eventSubscriptionsManager.CreateSubscription(eventHandler);

            var eventName = subscription.EventAttribute.EventName;

            // serviceName is null for handlers without a response, but DoInternalSubscription does
            // not use it, so every handler is bound the same way.
            var serviceName = subscription.HasResponse ? _queueName : null;

            DoInternalSubscription(serviceName, eventName);

            // Start consuming the message
            _logger.LogInfo($"Subscribing to event {eventName} with {eventHandler.Name}");
            // The subscription is stored only after its queue binding exists, so a message routed
            // by this binding can be matched to the handler.
            _eventSubscriptionsManager.AddSubscription(eventHandler, subscription);
        }

        private void DoInternalSubscription(string serviceName, string eventName)
        {
            // Everything is bound to the instance queue, regardless of the service name,
            // so that integrations running on multiple instances don't have their events duplicated.
            // The event name is used directly as the topic binding key, so wildcards in it (* or
            // #) widen what this queue receives; two handlers with the same event name produce the
            // same binding.
            _consumerChannel.QueueBind(queue: _queueName, exchange: _exchangeName, routingKey: eventName, null);
        }

        private void StartBasicConsume()
        {
            // With autoAck true the broker counts each message as acknowledged when it is
            // delivered, so a message whose processing fails is logged in Consumer_Received and is
            // not redelivered.
            var consumer = new AsyncEventingBasicConsumer(_consumerChannel);

            // Connect the Consumer.Received to the method that will process the request
            consumer.Received += Consumer_Received;

            // Start consuming the message from the queue
            _consumerChannel.BasicConsume(queue: _queueName, autoAck: true, consumer: consumer);
        }

        /// <summary>
        /// Async event for RabbitMQ consumer.
        /// Decodes the body as UTF-8, parses the event headers
        /// and sends the message to be processed.
        /// </summary>
        private async Task Consumer_Received(object sender, BasicDeliverEventArgs eventArgs)
        {
            // The body is decoded before the try block so that the catch can include the raw
            // message text in the error log.
            var message = Encoding.UTF8.GetString(eventArgs.Body.Span);

            // Failures in header parsing, authentication and handler code are all caught and
            // logged here, so no exception reaches the consumer and it keeps receiving later
            // messages.
            try
            {
                var headers = EventBusRabbitMQ.ParseEventHeaders(eventArgs);
                await ProcessEvent(message, headers).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error processing message {message}: {ex}.");
            }
        }

        private async Task ProcessEvent(string message, IntegrationEventHeader headers)
        {
            // A new Guid per delivery ties the BeginEvent and EndEvent log entries together; the
            // name is the routing key, which is also the key used to look up handlers.
            var eventInfo = new
            {
                Id = Guid.NewGuid(),
                Name = headers.RoutingKey
            };

            _logger.LogInfo("BeginEvent", new { eventInfo });
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // Authentication runs once per message, before dispatch, and every handler shares its
            // result; if AuthAsync throws, dispatch is skipped and EndEvent is not logged.
            var authResult = await Authenticate(headers.ApiKey).ConfigureAwait(false);
            await DispatchEvent(eventInfo.Name, message, headers, authResult).ConfigureAwait(false);

            stopwatch.Stop();

            // Duration covers authentication plus all handlers for this message; user and
            // workspace ids are null when authentication found none.
            var finalEventInfo = new
            {
                eventInfo,
                Duration = stopwatch.ElapsedMilliseconds,
                UserId = authResult.User?.Id,
                WorkspaceId = authResult.Org?.Id
            };

            _logger.LogInfo("EndEvent", finalEventInfo);
        }

        private Task<AuthResult> Authenticate(string apiKey)
        {
            return _userServicesClient.AuthAsync(apiKey);
        }

        private async Task DispatchEvent(string eventName, string message, IntegrationEventHeader header, AuthResult authResult)
        {
            // Subscriptions run one after another, each awaited; an exception other than
            // JsonException leaves the loop, so later subscriptions for the same event are
            // skipped.
            var subscriptions = _eventSubscriptionsManager.GetHandlersForEvent(eventName);
            foreach (var subscription in subscriptions)
            {
                // Handler instances come from the service provider; a handler type that is not
                // registered there resolves to null and is skipped without a log entry.
                var handler = _serviceProvider.GetService(subscription.HandlerType);

                if (handler != null)
                {
                    try
                    {
                        // Yielding makes the rest of the handler work run as a continuation
                        // instead of synchronously inside the dispatch call.
                        await Task.Yield();
                        // Validate each API key against the step's permissions
                        if (Authorize(subscription.AuthorizeAttribute, authResult))
                        {
                            // The body is deserialized separately for each subscription because
                            // each may declare its own event type; an empty body gives the type's
                            // default, such as 0 for int or null for a class.
                            var @event = message.Length == 0 ?
                                GetDefaultValue(subscription.EventType) :
                                JsonSerializer.Deserialize(message, subscription.EventType, _serializerSettings);

                            await HandleEvent(@event, header, subscription, handler, authResult).ConfigureAwait(false);
                        }
                        else
                        {
                            _logger.LogInfo($"Invalid API key when processing event {eventName}");
                            // An unauthorized request is answered with Unauthorized only if the
                            // subscription declares a response; broadcasts get no reply.
                            PublishResponseIfNeeded(EventResult.Unauthorized, subscription, header);
                        }
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogError($"Integration Event deserialization error {ex.Message}.");
                        // Any JsonException in this block, whether from deserialization or from
                        // inside the handler, is logged and answered as a malformed request body.
                        PublishResponseIfNeeded(EventResult.MalformedJsonRequestBody, subscription, header);
                    }
                }
            }
        }

        private object GetDefaultValue(Type eventType)
        {
            // Activator.CreateInstance on a value type returns its zero value, for example false
            // for bool.
            return eventType.IsValueType ? Activator.CreateInstance(eventType) : null;
        }

        /// <summary>
        /// Creates the handler, invokes it and processes its response.
        /// </summary>
        private async Task HandleEvent(object @event, IntegrationEventHeader header, SubscriptionInfo subscription, object handler, AuthResult authResult)
        {
            // Argument values are produced in the handler method's declared parameter order, which
            // Invoke requires.
            var paramsValues = GetParamsValues(@event, header, subscription, authResult);

            // A synchronous exception from the handler comes out of Invoke wrapped in
            // TargetInvocationException and ends processing of this message.
            var response = subscription.HandleMethod.Invoke(handler, paramsValues.ToArray());
            var result = await HandleEventResponse(response, subscription).ConfigureAwait(false);
            PublishResponseIfNeeded(result, subscription, header);
        }

        /// <summary>
        /// Treats the response from the invocation of a handler.
        /// If it is a <see cref="Task"/>, it waits for it to finish,
        /// if it has a result property, it unwraps it.
        /// Converts the final response to an <see cref="EventResult"/>.
        /// </summary>
        /// <param name="response">Response from the invoked handler's method.</param>
        /// <param name="subscription">Info about the invoked handler.</param>
        private async Task<EventResult> HandleEventResponse(object response, SubscriptionInfo subscription)
        {
            // The declared return type, not the runtime type of the response, decides which branch
            // applies.
            var returnType = subscription.HandleMethod.ReturnType;

            // A void method or a null return produces no reply.
            if (response is null || returnType == typeof(void))
            {
                return null;
            }

            // Treat task as if it had returned null
            if (returnType == typeof(Task))
            {
                // Awaiting rethrows any fault from the handler's task; a plain Task never produces
                // a reply.
                await ((Task)response).ConfigureAwait(false);
                return null;
            }

            // Treat task containing a value as if the task had returned the value
            if (returnType.IsSubclassOf(typeof(Task)))
            {
                // Task<T> derives from Task, so it matches here; Result is read by reflection only
                // after the await, so the read does not block. For example, Task<string> returning
                // "done" becomes the string "done".
                var task = (Task)response;
                await task.ConfigureAwait(false);
                response = returnType.GetProperty("Result").GetValue(task);
            }

            // A Task<T> that completes with null also yields null here, and therefore no reply.
            return ConvertToEventResult(response);
        }

        /// <summary>
        /// Handles three cases: an <see cref="EventResult"/>, an <see cref="EventError"/>, or a
        /// plain result value.
        /// </summary>
        /// <param name="response">Response to convert.</param>
        /// <returns><see cref="EventResult"/> copy of <paramref name="response"/>.</returns>
        private static EventResult ConvertToEventResult(object response)
        {
            if (response is null)
            {
                return null;
            }

            var type = response.GetType();

            // The type checks are exact, so a subclass of EventResult or EventError falls through
            // and is wrapped as a plain Result.
            if (type == typeof(EventResult))
            {
                return (EventResult)response;
            }

            if (type == typeof(EventError))
            {
                return new EventResult
                {
                    Error = (EventError)response
                };
            }

            // Any other value becomes the Result with no Error; for example, the string "ok"
            // becomes an EventResult whose Result is "ok".
            return new EventResult
            {
                Result = response
            };
        }

        private IEnumerable<object> GetParamsValues(object @event, IntegrationEventHeader header, SubscriptionInfo subscription, AuthResult authResult)
        {
            // Each parameter is matched in this order: AuthResult type, the subscription's event
            // type, a parameter named apikey in any letter case, a default value, and otherwise
            // null. For example, Handle(MyEvent e, string apiKey, int retries = 3) receives the
            // event, the header's API key and Type.Missing, and Invoke then uses 3.
            var args = subscription.HandleMethod.GetParameters();
            foreach (var arg in args)
            {
                if (arg.ParameterType == typeof(AuthResult))
                {
                    yield return authResult;
                }
                else if (arg.ParameterType == subscription.EventType)
                {
                    yield return @event;
                }
                else if (arg.Name.ToLower() == "apikey")
                {
                    yield return header.ApiKey;
                }
                else if (arg.HasDefaultValue)
                {
                    // Preserve default parameter value by yielding a "Type.Missing"
                    yield return Type.Missing;
                }
                else
                {
                    yield return null;
                }
            }
        }

        private void PublishResponseIfNeeded(EventResult result, SubscriptionInfo subscription, IntegrationEventHeader header)
        {
            // A reply is sent only for a non-null result on a subscription that declares a
            // response.
            if (result is not null && subscription.HasResponse)
            {
                PublishResponse(result, subscription.EventAttribute.ResponseName, header);
            }
        }

        private void PublishResponse(EventResult result, string responseName, IntegrationEventHeader header)
        {
            // The reply goes to the requester's ReplyTo routing key with the same correlation id
            // so that the requester can match it; Origin names this instance's queue.
            var responseHeader = new IntegrationEventHeader
            {
                RoutingKey = header.ReplyTo,
                CorrelationId = header.CorrelationId,
                Persistent = header.Persistent,
                EventName = EventBusRabbitMQ.GetEventName(responseName),
                EventError = result.Error,
                Origin = _queueName
            };

            // The body carries only result.Result; an error-only result has a null body, and the
            // error travels in the header.
            var response = new IntegrationEvent(result.Result, responseHeader);

            Publish(response);
        }

        private void Publish(IntegrationEvent @event)
        {
            // Serialization happens outside the lock to keep it short; the lock is needed because
            // handlers for different messages may publish on the same channel at once, and a
            // channel is not safe for concurrent use.
            var resultString = JsonSerializer.Serialize(@event.Body, _serializerSettings);
            var bodyArray = Encoding.UTF8.GetBytes(resultString);
            lock (_publisherChannel)
            {
                var properties = EventBusRabbitMQ.CreateBasicProperties(_publisherChannel, @event.Header);
                _publisherChannel.BasicPublish(
                    exchange: _exchangeName,
                    routingKey: @event.Header.RoutingKey,
                    mandatory: false,
                    basicProperties: properties,
                    body: bodyArray);
            }
        }

        /// <summary>
        /// A null attribute marks a broadcast, which is always authorized; otherwise the attribute
        /// decides from the authentication result.
        /// </summary>
        private static bool Authorize(EventAuthorizeAttribute attribute, AuthResult authResult)
        {
            if (attribute is null)
            {
                // Broadcasts do not have attribute
                return true;
            }

            return attribute.Authorize(authResult);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the two channels are disposed; the shared connection passed to the constructor is
        /// left to its owner, and the _disposed flag makes repeated calls do nothing.
        /// </summary>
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
