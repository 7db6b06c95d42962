// Stand-in for the services' logging library, which no package registry serves: only the members
// that the event bus calls.
namespace NationalInstruments.SystemLink.Logging
{
    public interface ILogger
    {
        void LogInfo(string message);

        /// <param name="data">An object logged beside the message.</param>
        void LogInfo(string message, object data);

        void LogWarning(string message);

        void LogError(string message);
    }
}
