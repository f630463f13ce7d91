/*
 * Wraps a System.Threading.Thread together with its name and its IRunnable target.
 */
namespace welvoro.model.com.utility
{

    using System.Threading;

    public interface IThread
    {

        void Start();

        string GetName();

        Thread GetThread();

        IRunnable GetTarget();

    }


}
