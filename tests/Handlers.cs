/*
 * Defines the message types, and the handler classes that the tests publish to, each bound to an
 * event name by its Event attribute. Handlers with a response name answer requests, and
 * BroadcastHandler has none. RecordingHandler subclasses complete a TaskCompletionSource with what
 * they received, so tests can await it. The Handle signatures cover several return types (a value,
 * an EventError, an EventResult, Task<string>, void and Task) and a parameter list with an
 * AuthResult, an API key and a default value.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.EventBus;

namespace EventBus.Tests
{
    public class Number
    {
        public int Value { get; set; }
    }

    public enum Level
    {
        /// <summary>
        /// The JSON test expects "very-high" on the wire instead of the member name.
        /// </summary>
        [EnumMember(Value = "very-high")]
        VeryHigh
    }

    public class Sample
    {
        public Level Level { get; set; }
        public double Ratio { get; set; }
        public float Scale { get; set; }
        public double Count { get; set; }
    }

    /// <summary>
    /// Records the event that a handler got, for the tests to await.
    /// </summary>
    public abstract class RecordingHandler : BaseIntegrationRequestHandler
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting test code off the thread that calls
        /// TrySetResult. TrySetResult lets a second delivery pass without throwing, and the first
        /// value is kept.
        /// </summary>
        public TaskCompletionSource<Number> Received { get; } = new TaskCompletionSource<Number>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    [Event("tests.square", "Number")]
    [EventAuthorize]
    public class SquareHandler : BaseIntegrationRequestHandler
    {
        /// <summary>
        /// Because of EventAuthorize, only a request with an authenticated key reaches this method;
        /// for example, 12 gives 144.
        /// </summary>
        public Number Handle(Number request) => new Number { Value = request.Value * request.Value };
    }

    [Event("tests.broadcast")]
    public class BroadcastHandler : RecordingHandler
    {
        public void Handle(Number broadcast) => Received.TrySetResult(broadcast);
    }

    [Event("tests.echo", "Sample")]
    public class EchoHandler : BaseIntegrationRequestHandler
    {
        /// <summary>
        /// Returns the object it received, so the reply is the request body read and then
        /// serialized again.
        /// </summary>
        public Sample Handle(Sample sample) => sample;
    }

    [Event("tests.error", "Number")]
    public class ErrorHandler : BaseIntegrationRequestHandler
    {
        /// <summary>
        /// The request value becomes the second argument, so 5 gives ["limit", "5"].
        /// </summary>
        public EventError Handle(Number request) => new EventError.Builder()
            .WithName("TooLarge").WithInfo("The value is too large").WithArgs(new[] { "limit", request.Value.ToString() }).Build();
    }

    [Event("tests.result", "Number")]
    public class ResultHandler : BaseIntegrationRequestHandler
    {
        /// <summary>
        /// The Result of the returned EventResult is what the client receives; for example, 3 gives
        /// 4.
        /// </summary>
        public EventResult Handle(Number request) => new EventResult { Result = new Number { Value = request.Value + 1 } };
    }

    /// <summary>
    /// The event parameter stands after the AuthResult and the API key, and the last one has a default.
    /// </summary>
    [Event("tests.binding", "Text")]
    public class BindingHandler : BaseIntegrationRequestHandler
    {
        /// <summary>
        /// With KnownKey and the value 5, this returns "5 user-1 known-key!", with the suffix
        /// taking its default.
        /// </summary>
        public Task<string> Handle(AuthResult authResult, string apiKey, Number request, string suffix = "!")
            => Task.FromResult($"{request.Value} {authResult.User?.Id} {apiKey}{suffix}");
    }

    [Event("tests.void", "Number")]
    public class VoidHandler : RecordingHandler
    {
        /// <summary>
        /// Despite the response name, the tests show that void and Task handlers send no reply.
        /// </summary>
        public void Handle(Number request) => Received.TrySetResult(request);
    }

    [Event("tests.task", "Number")]
    public class TaskHandler : RecordingHandler
    {
        public Task Handle(Number request)
        {
            Received.TrySetResult(request);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Served only by the listener of the shutdown test.
    /// </summary>
    [Event("tests.shutdown", "Number")]
    public class ShutdownHandler : BaseIntegrationRequestHandler
    {
        public Number Handle(Number request) => request;
    }
}
