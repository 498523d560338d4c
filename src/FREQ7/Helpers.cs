/*
 * Starts a delegate on a background thread, which won't keep the process alive, and returns it.
 */
using System.Threading;

namespace FREQ7
{
    static class Helpers
    {
        public static Thread StartThread(ThreadStart thread)
        {
            Thread t = new Thread(thread);
            t.IsBackground = true;
            t.Start();
            return t;
        }
    }
}
