/*
 * Contract for asynchronously making sure a named VM is running.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZenriZa.HyperV.Agent.Services;

public interface IConsoleVmStateProbe
{
    Task EnsureRunningAsync(string vmName, CancellationToken cancellationToken);
}
