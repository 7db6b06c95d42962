// Stand-in for the services' logging library, which no package registry serves: writes each line
// to the console, with the logged object as JSON.
using System;
using System.Text.Json;

namespace NationalInstruments.SystemLink.Logging
{
    public class ConsoleLogger : ILogger
    {
        public void LogInfo(string message)
        {
            Write("INFO", message);
        }

        public void LogInfo(string message, object data)
        {
            Write("INFO", message + " " + JsonSerializer.Serialize(data));
        }

        public void LogWarning(string message)
        {
            Write("WARNING", message);
        }

        public void LogError(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.UtcNow:O} {level} {message}");
        }
    }
}
