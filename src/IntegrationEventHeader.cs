namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Routing and metadata of an event, carried in the AMQP properties and headers of its message.
    /// </summary>
    public class IntegrationEventHeader
    {
        public string EventName { get; set; }

        public string RoutingKey { get; set; }

        public string CorrelationId { get; set; }

        public string ReplyTo { get; set; }

        public string ApiKey { get; set; }

        public string Origin { get; set; }

        public bool Persistent { get; set; }

        public EventError EventError { get; set; }
    }
}
