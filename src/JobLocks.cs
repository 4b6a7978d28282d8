/*
 * Provides a process-wide busy flag: constructing SetLocks claims it, and unlock releases it.
 */
namespace Titanium_Blizzard
{
    public static class JobLocks
    {
        public static volatile bool isLocked;
    }

    public class SetLocks
    {
        private static readonly object settingLock = new object();

        public SetLocks()
        {
            lock (settingLock)
            {
                if (JobLocks.isLocked == false)
                {
                    JobLocks.isLocked = true;
                }
                else
                {
                    // This loop polls once a second while still holding settingLock, so any other
                    // SetLocks constructor waits on the monitor until this one has claimed the
                    // flag.
                    while (JobLocks.isLocked == true)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                    JobLocks.isLocked = true;
                }
            }
        }

        public void unlock()
        {
            // Clears the flag without taking settingLock, which lets a constructor waiting inside
            // the lock see the change.
            JobLocks.isLocked = false;
        }

    }
}
