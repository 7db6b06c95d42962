namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// An event to publish: the body that is serialized to JSON and the header that routes it.
    /// </summary>
    public class IntegrationEvent
    {
        public IntegrationEvent(object body, IntegrationEventHeader header)
        {
            Body = body;
            Header = header;
        }

        public object Body { get; }

        public IntegrationEventHeader Header { get; }
    }
}
