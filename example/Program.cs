// The library's example: a listener with one request handler and one broadcast handler, and a
// client that calls them, over the broker that AMQP_HOST, AMQP_PORT, AMQP_USER and AMQP_PASSWORD name.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.EventBus;
using NationalInstruments.SystemLink.EventBus.RabbitMQ;
using NationalInstruments.SystemLink.Logging;

// Each setting falls back to a local broker with the default guest account when its environment
// variable is unset. The exchange name is passed to both the listener and the client below, so
// their messages meet on one exchange.
var configuration = new AmqpConfiguration
{
    Host = Environment.GetEnvironmentVariable("AMQP_HOST") ?? "localhost",
    Port = Environment.GetEnvironmentVariable("AMQP_PORT") ?? "5672",
    User = Environment.GetEnvironmentVariable("AMQP_USER") ?? "guest",
    Password = Environment.GetEnvironmentVariable("AMQP_PASSWORD") ?? "guest",
    ExchangeName = "eventbus-example"
};
var logger = new ConsoleLogger();
using var connection = new DefaultRabbitMQPersistentConnection(configuration, logger);

// RunContinuationsAsynchronously keeps the code after the final await from running inline on the
// thread that calls TrySetResult inside GreetingHandler.
var greeted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
var services = new ServiceContainer();
services.AddService(typeof(SquareHandler), new SquareHandler());
services.AddService(typeof(GreetingHandler), new GreetingHandler(greeted));
// Only "example-key" authenticates, as user-1 of org-1. Any other key yields an AuthResult with no
// user.
var users = new StandInUserServicesClient(new Dictionary<string, (string, string)> { ["example-key"] = ("user-1", "org-1") });

using var listener = new EventBusRabbitMQListener(connection, logger, new InMemoryEventBusSubscriptionsManager(),
    services, users, configuration.ExchangeName, "eventbus-example-listener");
// Awaiting initialization before the client publishes means the handlers' subscriptions are
// already set up when the first request is sent.
await listener.InitializationCompleted;
using var client = new EventBusRabbitMQClient(connection, logger, configuration.ExchangeName, "eventbus-example-client");

foreach (var value in new[] { 3, 12 })
{
    var result = await client.PublishRequest<SquareRequest, SquareResponse>("example-key", "example.square", new SquareRequest(value));
    Console.WriteLine($"The square of {value} is {result.Result.Square}");
}

// SquareHandler carries EventAuthorize, so the unknown key's AuthResult, which has no user, is
// refused. The reply holds the Unauthorized error instead of a result.
var refused = await client.PublishRequest<SquareRequest, SquareResponse>("unknown-key", "example.square", new SquareRequest(5));
Console.WriteLine($"A request with an unknown API key got the error {refused.Error.Name}");

await client.PublishBroadcast("example-key", "example.greeting", new Greeting("hello from the example"));
// A broadcast gets no reply, so its arrival is seen only through the handler's
// TaskCompletionSource. WaitAsync throws TimeoutException if that is not set within ten seconds.
await greeted.Task.WaitAsync(TimeSpan.FromSeconds(10));

listener.Shutdown();

record SquareRequest(int Value);

record SquareResponse(int Square);

record Greeting(string Text);

/// <summary>
/// The response name makes this a request handler. GreetingHandler has none, so it handles
/// broadcasts.
/// </summary>
[Event("example.square", "SquareResponse")]
[EventAuthorize]
class SquareHandler : BaseIntegrationRequestHandler
{
    /// <summary>
    /// For the values sent above, 3 gives 9 and 12 gives 144.
    /// </summary>
    public SquareResponse Handle(SquareRequest request) => new SquareResponse(request.Value * request.Value);
}

[Event("example.greeting")]
class GreetingHandler : BaseIntegrationRequestHandler
{
    private readonly TaskCompletionSource _greeted;

    public GreetingHandler(TaskCompletionSource greeted)
    {
        _greeted = greeted;
    }

    public void Handle(Greeting greeting)
    {
        Console.WriteLine($"The broadcast handler got: {greeting.Text}");
        _greeted.TrySetResult();
    }
}
