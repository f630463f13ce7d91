/*
 * Wraps a System.Threading.Thread around an IRunnable's Run method under a name. The thread is
 * built in the constructor but only begins when Start is called.
 */
using welvoro.model.com.utility; // IRunnable, IThread

namespace welvoro.logging.com.basic {
    public class BasicLoggingThread : IThread {
        private string _name;
        IRunnable _runnable;
        System.Threading.Thread _thread;
        public BasicLoggingThread(string name, IRunnable runnable) {
            _name = name;
            _runnable = runnable;
            // Run is the thread's entry point, so the thread ends when Run returns.
            _thread = new System.Threading.Thread(_runnable.Run);
        }
        public void Start() {
            _thread.Start();
        }
        public string GetName() {
            return _name;
        }
        public System.Threading.Thread GetThread() {
            return _thread;
        }
        public IRunnable GetTarget() {
            return _runnable;
        }

    }
}
