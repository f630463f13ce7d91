/*
 * The minimal contract for a unit of work started by calling Run.
 */
namespace welvoro.model.com.utility
{
    public interface IRunnable
    {
        void Run();
    }
}
