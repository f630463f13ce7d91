/*
 * Wraps a named thread that runs the target's Run method once Start is called.
 */
using System.Threading;
using welvoro.model.com.utility;

namespace welvoro.core.com.utility
{
    public abstract class ThreadBase : IThread
    {
        private readonly Thread thread;
        private readonly IRunnable target;

        protected ThreadBase(IRunnable target, string name)
        {
            // The thread is built but not started here. As with any Thread, calling Start a second
            // time throws.
            thread = new Thread(target.Run);
            thread.Name = name;
            this.target = target;
        }

        public void Start()
        {
            this.thread.Start();
        }

        public string GetName()
        {
            return this.thread.Name;
        }

        public Thread GetThread()
        {
            return this.thread;
        }

        public IRunnable GetTarget()
        {
            return  this.target;
        }
    }
}
