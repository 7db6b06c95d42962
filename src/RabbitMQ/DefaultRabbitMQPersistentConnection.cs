/*
 * Builds a RabbitMQ connection factory from the AMQP configuration and then keeps one live
 * connection that callers use to open channels. The constructor only validates the settings,
 * parses the port and sets up optional TLS, so TryConnect must succeed before CreateModel can
 * work. Each connection TryConnect opens subscribes to shutdown, callback-exception and blocked
 * events. When any of these fires, ReinitializeConnectionAsync sets the old connection aside and
 * reconnects on a background task under the connect retry policy. Dispose sets the disposed flag
 * first, then releases the certificate, the current connection and every connection set aside.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Manages RabbitMQ connection settings and lifetime.
    /// </summary>
    public class DefaultRabbitMQPersistentConnection : IRabbitMQConnection, IDisposable
    {
        /// <summary>
        /// Used only when the configured virtual host is null; an empty string is passed through
        /// unchanged.
        /// </summary>
        private const string DefaultVirtualHost = "/";

        private readonly AmqpConfiguration _amqpConfiguration;
        private readonly ILogger _logger;

        /// <summary>
        /// Stays null when TLS is off, the path is empty or missing, or loading fails;
        /// ValidateServerCertificate then accepts only certificates with no policy errors.
        /// </summary>
        private X509Certificate2 _certificate;
        private object _syncRoot = new object();
        private ConnectionFactory _connectionFactory;
        private bool _disposed;
        /// <summary>
        /// Null before the first TryConnect and after ReinitializeConnectionAsync until a reconnect
        /// succeeds; CreateModel throws during those windows.
        /// </summary>
        private IConnection _connection;
        // Connections dropped by ReinitializeConnectionAsync; their channels stay in use and recover, so they are closed at Dispose
        private readonly ConcurrentBag<IConnection> _replacedConnections = new ConcurrentBag<IConnection>();

        public DefaultRabbitMQPersistentConnection(AmqpConfiguration amqpConfiguration, ILogger logger)
        {
            _amqpConfiguration = amqpConfiguration ?? throw new ArgumentNullException(nameof(amqpConfiguration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // No connection is opened here; a caller must call TryConnect, directly or through a
            // retry policy, before channels are available.
            CreateRabbitMQConnection();
        }

        /// <summary>
        /// Initializes the connection factory for more control over the connection settings.
        /// https://www.rabbitmq.com/dotnet-api-guide.html#connecting
        /// </summary>
        private void CreateRabbitMQConnection()
        {
            if (!_amqpConfiguration.IsValid())
            {
                _logger.LogError("Invalid AMQP credentials: user: " + _amqpConfiguration.User + ", port: "
                    + _amqpConfiguration.Port + " - exchange: " + _amqpConfiguration.ExchangeName
                    + "; ");
                // Thrown before the factory exists, so an invalid configuration makes construction
                // fail.
                throw new InvalidCredentialException("AMQP credentials are invalid");
            }

            // DispatchConsumersAsync is required by RabbitMQ.Client for AsyncEventingBasicConsumer
            // consumers to receive messages on channels from this connection.
            _connectionFactory = new ConnectionFactory()
            {
                HostName = _amqpConfiguration.Host,
                UserName = _amqpConfiguration.User,
                Password = _amqpConfiguration.Password,
                AutomaticRecoveryEnabled = true, // reconnect the connection if it goes away
                // https://www.rabbitmq.com/heartbeats.html#heartbeats-timeout
                // intermediaries, such as load balancers, terminate TCP connections that are idle for some period of time
                // sending heartbeats can keep a connection open.
                RequestedHeartbeat = TimeSpan.FromSeconds(270),
                VirtualHost = _amqpConfiguration.VirtualHost ?? DefaultVirtualHost,
                DispatchConsumersAsync = true,
                ConsumerDispatchConcurrency = _amqpConfiguration.ConsumerDispatchConcurrency
            };

            try
            {
                // Only FormatException is caught; a number too large for int raises
                // OverflowException, which leaves the constructor.
                _connectionFactory.Port = int.Parse(_amqpConfiguration.Port);
            }
            catch (FormatException exception)
            {
                _logger.LogError("Invalid AMQP port from environment: " + _amqpConfiguration.Port + " - "
                    + exception.Message);
                // Still able to reach the host on the RabbitMQ driver's default port, so go on with the TLS setup.
            }

            if (_amqpConfiguration.UseTls)
            {
                _connectionFactory.Ssl.Enabled = true;
                // Only TLS 1.2 is offered in the handshake.
                _connectionFactory.Ssl.Version = SslProtocols.Tls12;

                _connectionFactory.Ssl.CertificateValidationCallback += ValidateServerCertificate;
                _connectionFactory.Ssl.ServerName = _amqpConfiguration.TlsServerName;
                // The certificate only has to be loaded before the first handshake, because the
                // callback reads _certificate when a connection is made, not when it is
                // registered.
                LoadCertificate(_amqpConfiguration.CertPath);
            }
        }

        private void LoadCertificate(string certPath)
        {
            // A missing file is skipped without logging, leaving TLS validation to the platform
            // result alone.
            if (!string.IsNullOrEmpty(certPath) && File.Exists(certPath))
            {
                try
                {
                    _certificate = new X509Certificate2(certPath);
                }
                catch (CryptographicException e)
                {
                    _logger.LogError("Invalid certificate: " + certPath + ", " + e.Message);
                }
            }
        }

        /// <summary>
        /// Accepts a server certificate with chain errors only when it equals the configured certificate.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // The flags must equal chain errors exactly, so a name mismatch combined with chain
            // errors is rejected. X509Certificate.Equals compares issuer and serial number.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors
                && certificate != null && certificate.Equals(_certificate))
            {
                return true;
            }

            _logger.LogError($"Certificate error: {sslPolicyErrors}");

            return false;
        }

        public bool IsConnected
        {
            get
            {
                // Checking _disposed makes this false after Dispose, even if the underlying
                // connection is still open.
                return _connection != null && _connection.IsOpen && !_disposed;
            }
        }

        /// <summary>
        /// Drops the current connection, keeping it to close at Dispose, and reconnects in the background, retrying until it succeeds.
        /// </summary>
        public void ReinitializeConnectionAsync()
        {
            if (_connection != null)
            {
                // Two failure events in quick succession leave _connection null on the second
                // call, so nothing extra is added to the bag.
                _replacedConnections.Add(_connection);
            }
            _connection = null;
            // Handles socket, broker-unreachable and inner authentication failures, waiting
            // 2^attempt seconds capped at five minutes: attempt 3 waits 8s, while attempt 9 (512s)
            // waits 300s.
            var retryPolicy = EventBusRabbitMQ.GetConnectRetryPolicy(_logger);

            // Runs in the background; this method returns before any reconnect attempt is made.
            Task.Run(() => retryPolicy.ExecuteAsync(() =>
            {
                TryConnect();
                return Task.CompletedTask;
            }));
        }

        public bool TryConnect()
        {
            _logger.LogInfo("RabbitMQ Client is trying to connect");
            bool isConnected = false;

            lock (_syncRoot)
            {
                // If the broker cannot be reached, CreateConnection throws out of the lock, which
                // lets the retry policy schedule another attempt.
                _connection = _connectionFactory.CreateConnection();

                if (IsConnected)
                {
                    // Handlers are attached to each new connection so that its failures also lead
                    // back to ReinitializeConnectionAsync.
                    _connection.ConnectionShutdown += OnConnectionShutdown;
                    _connection.CallbackException += OnCallbackException;
                    _connection.ConnectionBlocked += OnConnectionBlocked;

                    _logger.LogInfo($"RabbitMQ Client acquired a persistent connection"
                        + $" to '{_connection.Endpoint}' and subscribed to failure events");
                    isConnected = true;
                }
                else
                {
                    _logger.LogError($"RabbitMQ connection could not be created and opened '{_connectionFactory.HostName}:{_connectionFactory.Port}'"
                        + $" using user '{_connectionFactory.UserName}'");
                }
            }

            return isConnected;
        }

        private void OnConnectionShutdown(object sender, ShutdownEventArgs e)
        {
            // Closing connections in Dispose raises ConnectionShutdown; this guard stops that from
            // starting a reconnect.
            if (_disposed)
            {
                return;
            }

            _logger.LogInfo("A RabbitMQ connection is currently shutting down. Trying to re-connect...");
            ReinitializeConnectionAsync();
        }

        private void OnCallbackException(object sender, CallbackExceptionEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            _logger.LogInfo("A RabbitMQ connection threw an exception. Trying to re-connect...");
            ReinitializeConnectionAsync();
        }

        /// <summary>
        /// The broker blocks a connection under a resource alarm; this code treats that the same as
        /// a failure and replaces the connection.
        /// </summary>
        private void OnConnectionBlocked(object sender, ConnectionBlockedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            _logger.LogInfo("A RabbitMQ connection is blocked. Trying to re-connect...");
            ReinitializeConnectionAsync();
        }

        public IModel CreateModel()
        {
            if (!IsConnected)
            {
                // Also thrown after Dispose or while a reconnect is pending, because IsConnected
                // covers those cases.
                throw new InvalidOperationException("No RabbitMQ connections are available to perform this action");
            }

            return _connection.CreateModel();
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

            // Set before the connections are disposed so the shutdown events they raise return
            // early.
            _disposed = true;

            if (disposing)
            {
                try
                {
                    _certificate?.Dispose();
                    _connection?.Dispose();
                    // Connections set aside by every reconnect are released here, because they are
                    // never disposed at the time they are replaced.
                    foreach (var connection in _replacedConnections)
                    {
                        connection.Dispose();
                    }
                }
                catch (IOException ex)
                {
                    _logger.LogError(ex.ToString());
                }
            }
        }
    }
}
