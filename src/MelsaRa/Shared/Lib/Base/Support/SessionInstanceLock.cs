using System.Threading;

namespace MelsaRa.Shared.Lib.Base.Support
{
    /// <summary>
    /// One instance per logon session, through a named mutex in the session's namespace.
    /// </summary>
    public sealed class SessionInstanceLock : IDisposable
    {
        private readonly Mutex mutex;

        private SessionInstanceLock(Mutex mutex, bool isFirstInstance)
        {
            this.mutex = mutex;
            IsFirstInstance = isFirstInstance;
        }

        public bool IsFirstInstance { get; }

        public static SessionInstanceLock Acquire(string name)
        {
            // "Local\" scopes the name to the logon session. The caller owns the mutex only when
            // it created it.
            Mutex mutex = new Mutex(true, @"Local\" + name, out bool createdNew);
            return new SessionInstanceLock(mutex, createdNew);
        }

        public void Dispose()
        {
            // ReleaseMutex must run on the thread that called Acquire, or it throws.
            if (IsFirstInstance)
                mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
