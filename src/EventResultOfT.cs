namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// The typed reply to a request: either a result or an error.
    /// </summary>
    public class EventResult<TResponse>
    {
        public TResponse Result { get; set; }

        public EventError Error { get; set; }
    }
}
