namespace Titanium_Blizzard
{
    public static class JobLocks
    {
        public static bool isLocked { get; set; }
    }

    public class SetLocks
    {
        public SetLocks()
        {
            if (JobLocks.isLocked == false)
            {
                JobLocks.isLocked = true;
            }
            else
            {
                ClientConfig myClientConfig = new ClientConfig();
                while (JobLocks.isLocked == true)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                JobLocks.isLocked = true;
            }
        }

        public void unlock()
        {
            JobLocks.isLocked = false;
        }

    }
}
