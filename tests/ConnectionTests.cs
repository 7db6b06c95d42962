/*
 * Checks DefaultRabbitMQPersistentConnection on its own: each test builds and disposes its own
 * connection instead of using the shared Bus. The cases cover incomplete settings refused at
 * construction, TLS that connects only once the broker's certificate is given, and Dispose
 * stopping later connect attempts. RecordingLogger collects every logged message so a test can
 * look for one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Authentication;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.EventBus.RabbitMQ;
using NationalInstruments.SystemLink.Logging;
using RabbitMQ.Client.Exceptions;
using Xunit;

namespace EventBus.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void InvalidSettingsAreRefused()
        {
            var configuration = Bus.Configuration();
            configuration.Password = null;

            Assert.Throws<InvalidCredentialException>(() => new DefaultRabbitMQPersistentConnection(configuration, Bus.Logger));
        }

        [Fact]
        public void TlsConnectsOnlyWithTheBrokersCertificate()
        {
            var configuration = Bus.Configuration();
            configuration.UseTls = true;
            configuration.TlsServerName = "localhost";
            // An unparsable port and port 5671 without CertPath both make TryConnect throw
            // BrokerUnreachableException rather than return false.
            foreach (var port in new[] { "not-a-number", "5671" })
            {
                configuration.Port = port;
                using var refused = new DefaultRabbitMQPersistentConnection(configuration, Bus.Logger);
                Assert.Throws<BrokerUnreachableException>(() => refused.TryConnect());
            }

            configuration.CertPath = Environment.GetEnvironmentVariable("AMQP_CERT_PATH");
            // The test needs AMQP_CERT_PATH to name the broker's certificate file; otherwise it
            // fails with this message.
            Assert.True(File.Exists(configuration.CertPath), "AMQP_CERT_PATH must name the broker's certificate");
            using var connection = new DefaultRabbitMQPersistentConnection(configuration, Bus.Logger);
            Assert.True(connection.TryConnect());
        }

        [Fact]
        public async Task DisposeOpensNoNewConnection()
        {
            var logger = new RecordingLogger();
            var connection = new DefaultRabbitMQPersistentConnection(Bus.Configuration(), logger);
            Assert.True(connection.TryConnect());
            // Lines logged during the first connect are dropped, so only messages logged after
            // Dispose are checked.
            logger.Lines.Clear();

            connection.Dispose();
            // The one-second pause gives any reconnect attempt time to log before the check.
            await Task.Delay(1000);

            Assert.DoesNotContain("RabbitMQ Client is trying to connect", logger.Lines);
        }

        private class RecordingLogger : ILogger
        {
            public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

            public void LogInfo(string message) => Lines.Enqueue(message);

            public void LogInfo(string message, object data) => Lines.Enqueue(message);

            public void LogWarning(string message) => Lines.Enqueue(message);

            public void LogError(string message) => Lines.Enqueue(message);
        }
    }
}
