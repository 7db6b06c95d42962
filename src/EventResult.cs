namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// The reply to a request: either a result or an error.
    /// </summary>
    public class EventResult
    {
        /// <summary>
        /// The reply to a request whose API key the handler does not accept.
        /// </summary>
        public static EventResult Unauthorized => WithError(nameof(Unauthorized));

        /// <summary>
        /// The reply to a request whose body does not fit the handler's event type.
        /// </summary>
        public static EventResult MalformedJsonRequestBody => WithError(nameof(MalformedJsonRequestBody));

        public object Result { get; set; }

        public EventError Error { get; set; }

        private static EventResult WithError(string name)
        {
            return new EventResult { Error = new EventError.Builder().WithName(name).Build() };
        }
    }
}
