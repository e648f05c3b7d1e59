/*
 * Polls every 50 ms until the file opens for reading with no sharing, that is, until no other
 * handle holds it.
 */
using System.IO;
using System.Threading;

namespace Keysight.InstrumentServices.SystemConfiguration
{
    public static class Utilities
    {
        public static void WaitFileReady(string path)
        {
            while (true)
            {
                try
                {
                    using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                    // Any IOException retries, including a missing file, with no time limit.
                    Thread.Sleep(50);
                }
            }
        }
    }
}
