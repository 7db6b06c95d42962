/*
 * Exercises the client side of the shared Bus, publishing through Bus.Client and checking either
 * the returned EventResult or the handler instance that Bus registered. The cases cover delivery
 * of broadcasts and requests, errors returned by a handler, a request with no subscriber, a
 * refused exchange declaration, and the JSON form that messages take on the wire.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.EventBus.RabbitMQ;
using RabbitMQ.Client.Exceptions;
using Xunit;

namespace EventBus.Tests
{
    [Collection(nameof(Bus))]
    public class ClientTests
    {
        private readonly Bus _bus;

        public ClientTests(Bus bus)
        {
            _bus = bus;
        }

        [Fact]
        public async Task BroadcastReachesItsHandler()
        {
            await _bus.Client.PublishBroadcast(Bus.KnownKey, "tests.broadcast", new Number { Value = 7 });

            // A broadcast has no reply, so the test waits on the handler's TaskCompletionSource,
            // which fails with TimeoutException after ten seconds.
            var received = await _bus.Handler<BroadcastHandler>().Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(7, received.Value);
        }

        [Fact]
        public async Task RequestReturnsItsTypedResponse()
        {
            var result = await _bus.Client.PublishRequest<Number, Number>(Bus.KnownKey, "tests.square", new Number { Value = 12 });

            Assert.Null(result.Error);
            Assert.Equal(144, result.Result.Value);
        }

        [Fact]
        public async Task HandlersEventErrorComesBackAsTheResultsError()
        {
            var result = await _bus.Client.PublishRequest<Number, Number>(Bus.KnownKey, "tests.error", new Number { Value = 5 });

            Assert.Null(result.Result);
            Assert.Equal("TooLarge", result.Error.Name);
            Assert.Equal("The value is too large", result.Error.Info);
            // Args arrive in the order the handler built them, with the request value 5 as text.
            Assert.Equal(new[] { "limit", "5" }, result.Error.Args);
        }

        [Fact]
        public async Task RequestThatNobodyAnswersIsCanceledAfterItsTimeout()
        {
            // No handler subscribes to tests.nobody, so no reply arrives and the call ends in
            // OperationCanceledException after 500 ms.
            await Assert.ThrowsAsync<OperationCanceledException>(() => _bus.Client.PublishRequest<Number, Number>(
                Bus.KnownKey, "tests.nobody", new Number(), TimeSpan.FromMilliseconds(500)));
        }

        [Fact]
        public async Task FailedInitializationSurfacesItsCause()
        {
            // Declaring a reserved exchange as a topic exchange is refused by the broker.
            using var client = new EventBusRabbitMQClient(_bus.Connection, Bus.Logger, "amq.direct", "eventbus-tests-refused");

            // Constructing the client does not throw. The broker's refusal surfaces on the first
            // publish as OperationInterruptedException.
            await Assert.ThrowsAsync<OperationInterruptedException>(() => client.PublishBroadcast(Bus.KnownKey, "tests.broadcast", new Number()));
        }

        [Fact]
        public async Task JsonHasCamelCaseNamesEnumMemberValuesAndNamedFloatingPointLiterals()
        {
            var sample = new Sample { Level = Level.VeryHigh, Ratio = double.NaN, Scale = float.PositiveInfinity, Count = 2.5 };

            // Asking for a JsonObject keeps the reply as raw JSON. That exposes the wire form:
            // camelCase names, the EnumMember value, NaN and Infinity as strings, and 2.5 as a
            // plain number.
            var wire = await _bus.Client.PublishRequest<Sample, JsonObject>(Bus.KnownKey, "tests.echo", sample);
            Assert.Equal("{\"level\":\"very-high\",\"ratio\":\"NaN\",\"scale\":\"Infinity\",\"count\":2.5}", wire.Result.ToJsonString());

            // Reading the same reply as Sample shows that the string forms convert back into the
            // enum and floating-point values.
            var echo = (await _bus.Client.PublishRequest<Sample, Sample>(Bus.KnownKey, "tests.echo", sample)).Result;
            Assert.Equal(Level.VeryHigh, echo.Level);
            Assert.True(double.IsNaN(echo.Ratio));
            Assert.Equal(float.PositiveInfinity, echo.Scale);
            Assert.Equal(2.5, echo.Count);
        }
    }
}
