/*
 * Wraps a named system Mutex for waiting and releasing, and disposes the handle only when this
 * instance created the mutex.
 */
using System;
using System.Threading;

namespace Evritra.Server.Honolulu.Common.Utility
{
    public class LxciMutex : IDisposable
    {
        private bool createdNew;

        public Mutex mutex;

        protected LxciMutex(Mutex mutex, bool createdNew)
        {
            this.mutex = mutex;
            this.createdNew = createdNew;
        }

        public static LxciMutex GetLxciMutex(bool initiallyOwned, string name)
        {
            bool createdNew;
            return new LxciMutex(new Mutex(initiallyOwned, name, out createdNew), createdNew);
        }

        public bool WaitOne()
        {
            return this.mutex.WaitOne();
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            return this.mutex.WaitOne(millisecondsTimeout);
        }

        public void ReleaseMutex()
        {
            this.mutex.ReleaseMutex();
        }

        /// <summary>
        /// A handle to a mutex that already existed under the name is not disposed here.
        /// </summary>
        public void Dispose()
        {
            if (this.createdNew)
            {
                this.mutex.Dispose();
            }
        }
    }
}
