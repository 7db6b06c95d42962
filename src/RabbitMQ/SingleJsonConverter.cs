namespace NationalInstruments.SystemLink.EventBus.RabbitMQ
{
    /// <summary>
    /// Writes a float as a JSON number, or as "NaN", "Infinity" or "-Infinity", and reads both forms.
    /// </summary>
    public class SingleJsonConverter : NamedFloatingPointJsonConverter<float>
    {
    }
}
