/*
 * Pairs a timekeeping runnable with a name and a Thread created at construction, exposing all
 * three and starting the thread on request.
 */
using System.Threading;

namespace welvoro.model.com.utility
{
    //thread helper specifically for executing a timekeeping runnable
    public class TimeKeepingThread : IThread
    {
        private string _name;
        private Thread _thread;
        private ITimeKeepingRunnable _runnable;
        public TimeKeepingThread(ITimeKeepingRunnable runnable, string name)
        {
            _name = name;
            _runnable = runnable;
            // The name stays in _name only, not in Thread.Name, and the thread is foreground by
            // default.
            _thread = new Thread(_runnable.Run);
        }

        public void Start()
        {
            _thread.Start();
        }

        public string GetName()
        {
            return this._name;
        }
        public Thread GetThread()
        {
            return this._thread;
        }
        public IRunnable GetTarget()
        {
            return this._runnable;
        }
    }
}
