/*
 * Runs one background thread that wakes on a signal or every five seconds, and calls the
 * overridable ThreadRoutine only when it was signalled. Start clears the stop flag and launches
 * the loop, passing the instance as its data. Stop sets the flag and signals the handle so a
 * waiting loop exits at once, then waits up to five seconds before aborting. Subclasses can hook
 * OnThreadStarted and OnThreadStopped around the loop.
 */
using System.Runtime.Remoting.Messaging;
using System.Threading;

namespace Software_Spot_Monitor
{
    public class BaseSingleThread
    {
        protected bool terminated = false;
        protected Thread threadMng;
        protected object lockObj = new object();
        /// <summary>
        /// AutoReset clears the handle on each wakeup, so several Set calls made before the loop
        /// waits again yield just one ThreadRoutine call.
        /// </summary>
        protected EventWaitHandle threadEventHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        public BaseSingleThread() { 
        
        }

        protected virtual void ThreadRoutine(object data)
        {
        }

        protected virtual void ThreadProc(object data)
        {
            OnThreadStarted();
            while (!terminated)
            {
                // A five-second timeout returns false, so the loop only rechecks terminated.
                bool isRequest = true;
                //Подождать 5 секунд или событие
                isRequest = threadEventHandle.WaitOne(5*1000, true);
                //Если выход, то выходим
                if (terminated) { break; }

                //В случае события вызывается процедура потока
                if (isRequest) {
                    ThreadRoutine(data);
                }
            }
            OnThreadStopped();
        }

        protected virtual void OnThreadStarted() { }
        protected virtual void OnThreadStopped() { }

        public virtual void Start() { 
            terminated = false;
            threadMng = new Thread(ThreadProc);
            threadMng.Start(this);
        }

        public virtual void Stop()
        {
            terminated = true;
            threadEventHandle.Set();
            if (threadMng != null && threadMng.IsAlive) {
                threadMng.Join(5000);
                threadMng.Abort();
            }
        }
        public virtual bool IsStopped() {
            // Null means Start was never called, which counts as stopped.
            if (threadMng == null) { return true; }
            return !threadMng.IsAlive;
        }
    }
}
