namespace DormeLor.Drivers.Output.Archive;

/// <summary>
/// Abstraccion de un destino de archivo.
/// </summary>
public interface IArchiveTarget : IDisposable
{
    /// <summary>
    /// Both strings are read-only here; this contract sets no format, length or uniqueness for
    /// either value.
    /// </summary>
    string Kind { get; }
    string Description { get; }

    /// <summary>Estado del túnel.</summary>
    string TunnelStatus { get; }

    /// <summary>Abre el recurso.</summary>
    void Open();

    /// <summary>Escribe un lote de muestras al destino.</summary>
    void Write(IList<ArchiveSample> batch);

    /// <summary>Prueba la conexión. Retorna true si ok. En error, <paramref name="error"/> tiene el mensaje.</summary>
    bool Test(out string? error);
}
