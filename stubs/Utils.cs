// Replacement for the maker's library Agilent.SA.Utils: single instance guard of the program,
// a named Mutex held while it runs.
using System.Threading;

namespace Agilent.SA.Utils
{
    public static class SingleApplication
    {
        private const string MutexName = "Agilent.SA.InstCommonServices.SingleInstance";
        private static Mutex _mutex;

        /// <summary>
        /// True when another process holds the mutex; otherwise this process takes it.
        /// </summary>
        public static bool IsAlreadyRunning()
        {
            bool createdNew;
            var mutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return true;
            }
            _mutex = mutex;
            return false;
        }

        public static void ReleaseSingleInstance()
        {
            if (_mutex == null)
                return;
            _mutex.ReleaseMutex();
            _mutex.Dispose();
            _mutex = null;
        }
    }
}
