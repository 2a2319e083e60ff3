namespace DormeLor.Drivers.Gateway
{
    /// Creates a tag for an unknown topic/path seen in incoming data; null when none may be made (licence limit, error).
    public delegate GatewayTag? GatewayTagLearner(GatewayConnection c, string name, string path, string? topic, string dataType);
}
