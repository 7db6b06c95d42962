namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Writes a double as a JSON number, or as "NaN", "Infinity" or "-Infinity", and reads both forms.
    /// </summary>
    public class DoubleJsonConverter : NamedFloatingPointJsonConverter<double>
    {
    }
}
