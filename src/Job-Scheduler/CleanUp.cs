using Quartz;

namespace Titanium_Blizzard
{
    [DisallowConcurrentExecution]
    public class CleanUp : IJob
    {
        public void Execute(IJobExecutionContext context)
        {
            ClientConfig clientConfig = new ClientConfig();
            clientConfig.LogIt("Cleanup called.", "info");

            SetLocks setter = new SetLocks();
            clientConfig.CleanupFiles();
            clientConfig.LogIt("Cleanup finished.", "info");
            setter.unlock();
        }
    }
}
