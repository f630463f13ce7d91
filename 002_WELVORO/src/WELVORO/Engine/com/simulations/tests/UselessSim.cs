/*
 * Runs nothing: RunSimulations just sleeps ten seconds and returns true.
 */
namespace welvoro.engine.com.simulations.tests;

public class UselessSim : AbstractSim
{
    public UselessSim(string configFileName) : base(configFileName)
    {
    }

    public override bool RunSimulations()
    {
        Thread.Sleep(10000);
        return true;
    }

}
