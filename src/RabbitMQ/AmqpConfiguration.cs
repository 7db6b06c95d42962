namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Settings of the connection to the AMQP broker.
    /// </summary>
    public class AmqpConfiguration
    {
        public string Host { get; set; }

        /// <summary>
        /// The broker's port, as text; the connection parses it.
        /// </summary>
        public string Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string VirtualHost { get; set; }

        public string ExchangeName { get; set; }

        /// <summary>
        /// How many deliveries the consumers of a connection handle at once.
        /// </summary>
        public int ConsumerDispatchConcurrency { get; set; } = 1;

        public bool UseTls { get; set; }

        public string TlsServerName { get; set; }

        /// <summary>
        /// The broker's certificate, accepted even when no trusted authority issued it.
        /// </summary>
        public string CertPath { get; set; }

        /// <returns>True when host, port, user and password are set.</returns>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Host) && !string.IsNullOrEmpty(Port)
                && !string.IsNullOrEmpty(User) && !string.IsNullOrEmpty(Password);
        }
    }
}
