/*
 * Declares a player with a Run loop and a hook for inbound instruments.
 */
using welvoro.model.api.com.financial.securities;
using welvoro.model.com.playback.enums;



namespace welvoro.model.com.playback
{

    public interface ITickPlayer
    {
        void Run();

        void ProcessInboundInstrument(IInstrument inst);

    }
}
