using System;

namespace NationalInstruments.SystemLink.EventBus
{
    /// <summary>
    /// Used to listen to messages on an Event Bus as the SKYLINE platform.
    /// This class starts listening after the object is created.
    /// It can shut down early but cannot be restarted.
    /// Disposing terminates all communication and releases all resources.
    /// </summary>
    public interface IEventBusListener : IDisposable
    {
        /// <summary>
        /// Will be true if the listener is connected to the event bus and false otherwise.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Shuts down the event bus listener. No requests will be processed afterward.
        /// Cannot be started up.
        /// </summary>
        void Shutdown();
    }
}
