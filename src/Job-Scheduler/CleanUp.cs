/*
 * Quartz job that runs ClientConfig.CleanupFiles between start and finish log entries. It creates
 * a SetLocks object before the cleanup and calls its unlock afterwards.
 */
using Quartz;
using System.Threading.Tasks;

namespace Titanium_Blizzard
{
    [DisallowConcurrentExecution]
    public class CleanUp : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            ClientConfig clientConfig = new ClientConfig();
            clientConfig.LogIt("Cleanup called.", "info");

            SetLocks setter = new SetLocks();
            clientConfig.CleanupFiles();
            clientConfig.LogIt("Cleanup finished.", "info");
            setter.unlock();
            return Task.CompletedTask;
        }
    }
}
