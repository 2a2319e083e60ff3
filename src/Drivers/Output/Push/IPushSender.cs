namespace DormeLor.Drivers.Output.Push;

/// <summary>
/// Abstraccion de un destino de push.
/// </summary>
public interface IPushSender : IDisposable
{
    /// <summary>Envía el mensaje y retorna el status.</summary>
    PushResult Send(PushMessage m, CancellationToken ct);
}
