/*
 * Wraps a SimulationRunnable in a named dedicated thread and exposes the thread, its target and
 * the runnable's processing flag. The thread is created in the constructor, but it runs the
 * runnable's Run only after Start is called.
 */
using System.Threading;
using welvoro.model.com.utility;
using welvoro.model;
using welvoro.logging;

namespace welvoro.core.com.market.matching
{
    public class SimRunningThread : IThread
  {
    private string _name;

    private Thread _thread;

    private SimulationRunnable _runnable;

    public SimRunningThread(SimulationRunnable runnable, string name)
    {
      _name = name;
      _runnable = runnable;
      _thread = new Thread(new ThreadStart(_runnable.Run));
    }

    public void Start()
    {
      _thread.Start();
    }

    public string GetName()
    {
      return _name;
    }

    public Thread GetThread()
    {
      return _thread;
    }

    public IRunnable GetTarget()
    {
      return _runnable;
    }

    public bool IsProcessing
    {
      get
      {
        return _runnable.IsProcessing;
      }
    }
  }
}
