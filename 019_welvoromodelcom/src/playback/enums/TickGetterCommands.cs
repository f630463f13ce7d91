namespace welvoro.model.com.playback.enums
{

    /// <summary>
    /// Control commands for the tick source: load, unload, start, stop, reset, filter and continue.
    /// </summary>
    public enum TickGetterCommands
    {
        /**
         * Load the files into memory.
         */
        Load,
        /**
         * Free the filesystem and memory resources.
         */
        Unload,
        /**
         * Start processing the data.
         */
        Start,
        /**
         * Stop processing the data.
         */
        Stop,
        /**
         * Reset the tick data.
         */
        Reset,
        /**
         * Filter the tick data.
         */
        Filter,
        /// <summary>
        /// Continue resumes processing after a stop.
        /// </summary>
        Continue

    }

}
