using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace DormeLor.Api;

/// <summary>Lifetime that does nothing: the listener neither hooks the service's Ctrl+C nor announces its address.</summary>
public sealed class NoConsoleLifetime : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken t) => Task.CompletedTask;
    public Task StopAsync(CancellationToken t) => Task.CompletedTask;
}
