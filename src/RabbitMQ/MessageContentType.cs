namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// MessageContentType is one of various strings that can be put into the Basic properties of the message.
    /// It is meant to be the canonical string names for how messages are encoded.
    /// </summary>
    public static class MessageContentType
    {
        /// <summary>
        /// The MsgPack
        /// </summary>
        public const string MsgPack = "application/x-msgpack";
        /// <summary>
        /// The Json
        /// </summary>
        public const string Json = "application/json";

        /// <summary>
        /// The binary. This value is defined by the AMQP spec to mean any bytes. Using this
        /// content-type merely says that the bytes should be passed though without
        /// any encoding or decoding done by the message processing layers. It is up
        /// to interested recipients to determine
        /// how to decode the bytes.
        /// </summary>
        public const string Binary = "application/octet-stream";
    }
}
