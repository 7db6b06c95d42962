namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Base class of the event handlers that the listener finds by reflection. A handler is a
    /// concrete subclass with an <see cref="EventAttribute"/> and a public method named Handle,
    /// whose instance the listener's service provider supplies.
    /// </summary>
    public abstract class BaseIntegrationRequestHandler
    {
    }
}
