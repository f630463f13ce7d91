/*
 * Names the four kinds of tick source that playback distinguishes.
 */
namespace welvoro.model.com.playback.enums
{

    public enum TickSourceTypes
    {

        Script, TickStore, Live, PCap
    }

}
