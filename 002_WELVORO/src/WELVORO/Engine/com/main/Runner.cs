/*
 * Command-line entry point that parses the arguments, picks a simulation class by name and runs
 * it. It uses CommandLineParser: positional values give the simulation type, config file and
 * logger directory, and switches give the run number, instruments and RabbitMQ, throttle and RPC
 * settings. The logger directory is set globally before the simulation object is built. Main
 * returns 0 when the chosen simulation reports success. Any exception returns -1, including the
 * ones thrown for unparsable arguments, an unknown type or a failed run. GetEngine is how the
 * simulations reach the shared engine.
 */
using welvoro.core.com.engine;
using welvoro.engine.com.simulations;
using welvoro.engine.com.simulations.tests;
using welvoro.logging.com.settings;
using welvoro.model.api.com.engine;
using CommandLine;

namespace welvoro.engine.com.main;

/**
 * This the class with the main method that starts the sims.  Will parse the parameters
 * passed in and then start the simulations.
 */
public static class Runner
{
    /// <summary>
    /// Every simulation class here calls this, so they all work on the single Engine.Instance.
    /// </summary>
    public static AMEngine GetEngine()
    {
        return Engine.Instance;
    }

    /**
     * The main entrance for the WELVORO program, which starts a number of simulation runs.
     * @param args Array of Strings of the form [simulationType] [configurationFileName] [loggerDirectory].
     *             Where [simulationType] is the name of the class of the type of simulation to run.
     */
    static int Main(string[] args)
    {
        // Echoes the raw arguments before parsing, so they show up even when parsing fails.
        var message = "started with the following arguments:";
        for (var a = 0; a < args.Length; a++)
        {
            message = message + " " + args[a];
        }

        Console.WriteLine(message);
        try
        {
            // WithParsed runs only on a successful parse, and WithNotParsed only on failure, help
            // and version requests included.
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                {
                    var simType = o.simType;
                    var configFile = o.configFile;
                    var loggerDirectory = o.loggerDirectory;
                    var simNum = o.simNum;
                    var useRabbitMQ = o.useRabbitMQ;
                    var rabbitMQHost = o.rabbitMQHost;
                    var rabbitMQQueue = o.rabbitMQQueue;
                    var useLoggerThrottle = o.useLoggerThrottle;
                    var useSimulatedRPCClient = o.useSimulatedRPCClient;
                    // Splits on commas without trimming, so "ABC, DEF" yields "ABC" and " DEF".
                    // The default "ABC" gives one symbol.
                    IEnumerable<string> instrumentSymbols = o.instruments.Split(",").ToList();
                        

                    // Set before the simulation is constructed, so anything that reads it during
                    // construction sees the new directory.
                    LoggerSettings.Instance.LoggerDirectory = loggerDirectory;
                    AbstractSim sim = null;
                    
                    // A missing type is null, matches no case and falls to the default, which
                    // throws.
                    switch (simType!)
                    {
                        case "RunConfFromFile":
                            // Only this type gets the run number, instruments, RabbitMQ host and
                            // queue, RPC flag and throttle. The others receive only the config
                            // file.
                            sim = new RunConfFromFile(configFile!, simNum, instrumentSymbols.ToList(), rabbitMQHost!, rabbitMQQueue!, useSimulatedRPCClient, useLoggerThrottle);
                            break;
                        case "GetConfFromDir":
                            sim = new GetConfFromDir(configFile!);
                            break;
                        case "UselessSim":
                            sim = new UselessSim(configFile!);
                            break;
                        case "TestMakerTaker":
                            sim = new TestMakerTaker(configFile!);
                            break;
                        case "TestRandomTrader":
                            sim = new TestRandomTrader(configFile!);
                            break;
                        case "TestMarketMaker":
                            sim = new TestMarketMaker(configFile!);
                            break;
                        default:
                            throw new Exception("Unknown SimulationType");
                    }

                    // A false result is turned into an exception, so it reaches the catch below
                    // and yields -1.
                    if (!sim.RunSimulations())
                    {
                        throw new Exception($"Simulations Didn't Finish OK for {simType} {configFile} {loggerDirectory}");
                    }

                    Console.WriteLine($"Finished OK for {simType} {configFile} {loggerDirectory}");
                })
                .WithNotParsed(e =>
                {
                    // Thrown inside the parser callback and caught by the outer catch, so bad
                    // arguments end in a -1 return.
                    throw new Exception("Program arguments must be in the form of [SimulationType] [ConfigFile] [LoggerDirectory]");
                });
        }
        catch (Exception ex)
        {
            // Prints the short message first, then the full exception with its stack trace.
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex);
            return -1;
        }

        return 0;
    }

    public class Options
    {
        [Value(0, HelpText = "SimulationType")]
        public string? simType { get; set; }

        [Value(1, HelpText = "ConfigFile")]
        public string? configFile { get; set; }

        /// <summary>
        /// Positional index 3 with no index 2: the parser fills the values in index order, so the
        /// logger directory is the third bare argument.
        /// </summary>
        [Value(3, HelpText = "LoggerDirectory")]
        public string? loggerDirectory { get; set; }

        /// <summary>
        /// Passed only to RunConfFromFile; other simulation types ignore it.
        /// </summary>
        [Option('n', "number", Default = 0)] public int simNum { get; set; }
        [Option('i', "instruments", Default = "ABC")] public string instruments { get; set; }

        [Option('r', "rabbitMQ", Default = false)] public bool useRabbitMQ { get; set; }

        /// <summary>
        /// Host and queue default to empty strings, which are passed on as they are.
        /// </summary>
        [Option('h', "rabbitMQ-host", Default = "")] public string rabbitMQHost { get; set; }
        [Option('q', "rabbitMQ-queue", Default = "")] public string rabbitMQQueue { get; set; }
        
        [Option('t', "throttle", Default = false)] public bool useLoggerThrottle { get; set; }
        
        [Option('s', "simulated-rpc", Default = false)] public bool useSimulatedRPCClient { get; set; }
    }
}
