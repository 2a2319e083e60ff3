namespace DormeLor.Drivers.Gateway
{
    /// Payload parser of a gateway connection or tag. Stored by name (Payload.FormatName/ParseFormat), never as a number.
    public enum PayloadFormat
    {
        Auto,
        Json,
        Xml,
        Text,
        KeyValue,
        Csv,
    }
}
