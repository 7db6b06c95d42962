/*
 * Tests how the listener dispatches messages: authorization through EventAuthorize, a body that
 * does not fit the event type, Handle methods that return nothing, binding of Handle's parameters,
 * a request carrying only the ReplyTo header, and Shutdown. Most tests go through the shared Bus
 * client. The legacy test publishes raw bytes on its own channel and polls its own reply queue,
 * and the shutdown test starts a listener of its own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.EventBus;
using RabbitMQ.Client;
using Xunit;

namespace EventBus.Tests
{
    [Collection(nameof(Bus))]
    public class ListenerTests
    {
        private readonly Bus _bus;

        public ListenerTests(Bus bus)
        {
            _bus = bus;
        }

        /// <summary>
        /// A known key is run in ClientTests.RequestReturnsItsTypedResponse.
        /// </summary>
        [Fact]
        public async Task AuthorizeAttributeRefusesAnUnknownKeyAndAHandlerWithoutItIsNotChecked()
        {
            // tests.square carries EventAuthorize, so the unknown key's AuthResult, which has no
            // user, is refused with the Unauthorized error and no result.
            var refused = await _bus.Client.PublishRequest<Number, Number>("unknown-key", "tests.square", new Number { Value = 3 });
            Assert.Null(refused.Result);
            Assert.Equal(nameof(EventResult.Unauthorized), refused.Error.Name);

            // ResultHandler has no EventAuthorize, so the same unknown key reaches it and 3 comes
            // back as 4.
            var answered = await _bus.Client.PublishRequest<Number, Number>("unknown-key", "tests.result", new Number { Value = 3 });
            Assert.Null(answered.Error);
            Assert.Equal(4, answered.Result.Value);
        }

        [Fact]
        public async Task BodyThatDoesNotFitTheEventTypeIsAnsweredAsMalformed()
        {
            // A JSON string cannot be read as a Number, so the reply carries
            // MalformedJsonRequestBody instead.
            var result = await _bus.Client.PublishRequest<string, Number>(Bus.KnownKey, "tests.square", "not a number");

            Assert.Equal(nameof(EventResult.MalformedJsonRequestBody), result.Error.Name);
        }

        [Fact]
        public async Task VoidAndTaskHandlersRunAndGiveNoReply()
        {
            foreach (var (eventName, handler) in new (string, RecordingHandler)[]
                { ("tests.void", _bus.Handler<VoidHandler>()), ("tests.task", _bus.Handler<TaskHandler>()) })
            {
                // The one-second timeout ending in OperationCanceledException shows that no reply
                // came, while Received shows that Handle still ran with the value 4.
                await Assert.ThrowsAsync<OperationCanceledException>(() => _bus.Client.PublishRequest<Number, Number>(
                    Bus.KnownKey, eventName, new Number { Value = 4 }, TimeSpan.FromSeconds(1)));
                Assert.Equal(4, (await handler.Received.Task.WaitAsync(TimeSpan.FromSeconds(5))).Value);
            }
        }

        [Fact]
        public async Task ParametersAreBoundToTheAuthResultApiKeyEventAndDefaultValue()
        {
            var result = await _bus.Client.PublishRequest<Number, string>(Bus.KnownKey, "tests.binding", new Number { Value = 5 });

            Assert.Equal("5 user-1 known-key!", result.Result);
        }

        [Fact]
        public async Task RequestWithOnlyTheLegacyReplyToHeaderIsAnswered()
        {
            using var channel = _bus.Connection.CreateModel();
            // A server-named queue catches the reply through a pattern whose first word is a
            // wildcard. So the reply's routing key is one word followed by the ReplyTo header
            // value.
            var replies = channel.QueueDeclare().QueueName;
            channel.QueueBind(replies, Bus.ExchangeName, "*.tests-legacy.reply");
            var properties = channel.CreateBasicProperties();
            properties.CorrelationId = "legacy-request";
            // Only the ApiKey and ReplyTo headers are set, with no AMQP ReplyTo property.
            properties.Headers = new Dictionary<string, object> { ["ApiKey"] = Bus.KnownKey, ["ReplyTo"] = "tests-legacy.reply" };

            // The body is raw JSON with the camelCase name, and 6 squared gives the expected 36.
            channel.BasicPublish(Bus.ExchangeName, "tests.square", false, properties, Encoding.UTF8.GetBytes("{\"value\":6}"));

            BasicGetResult reply = null;
            // Polls every 100 ms for up to about ten seconds. If nothing arrives, reply stays null
            // and reading its properties fails the test.
            for (var attempt = 0; attempt < 100 && reply == null; attempt++)
            {
                await Task.Delay(100);
                reply = channel.BasicGet(replies, autoAck: true);
            }
            Assert.Equal("legacy-request", reply.BasicProperties.CorrelationId);
            Assert.Equal("{\"value\":36}", Encoding.UTF8.GetString(reply.Body.Span));
        }

        [Fact]
        public async Task AfterShutdownNoRequestIsAnswered()
        {
            var services = new ServiceContainer();
            services.AddService(typeof(ShutdownHandler), new ShutdownHandler());
            using var listener = _bus.NewListener(services, "eventbus-tests-shutdown");
            await listener.InitializationCompleted;
            var request = new Number { Value = 2 };
            // The first request shows this listener answering before Shutdown. It is the only
            // listener serving tests.shutdown, so the later timeout comes from Shutdown alone.
            Assert.Equal(2, (await _bus.Client.PublishRequest<Number, Number>(Bus.KnownKey, "tests.shutdown", request)).Result.Value);

            listener.Shutdown();

            // After Shutdown the same request gets no reply and ends in OperationCanceledException
            // after one second.
            await Assert.ThrowsAsync<OperationCanceledException>(() => _bus.Client.PublishRequest<Number, Number>(
                Bus.KnownKey, "tests.shutdown", request, TimeSpan.FromSeconds(1)));
        }
    }
}
