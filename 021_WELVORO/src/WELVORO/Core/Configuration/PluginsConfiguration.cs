namespace WELVORO.Core.Configuration
{
    /// <summary>
    /// Plugin deployment settings for WELVORO hosts and intake services.
    /// </summary>
    public sealed class PluginsConfiguration
    {
        private const string FallbackFolder = "C:\\WELVORO\\plugins";

        /// <summary>
        /// Explicitly configured plugin root. Empty = platform default.
        /// </summary>
        private string? configuredFolder;

        private string? windowsFolder;

        private string? macFolder;

        private string? linuxFolder;

        private System.Collections.Generic.List<string> watchedFolders = new();

        /// <summary>
        /// The default keeps an unexpanded environment-variable token, and this class never expands
        /// it.
        /// </summary>
        private string? shadowCopyFolder = "%LOCALAPPDATA%\\AutoMaxProfiler\\ShadowCopy\\plugins";

        public string? DefaultFolderWindows
        {
            get => windowsFolder;
            set => windowsFolder = value;
        }

        public string? DefaultFolderMac
        {
            get => macFolder;
            set => macFolder = value;
        }

        public string? DefaultFolderLinux
        {
            get => linuxFolder;
            set => linuxFolder = value;
        }

        /// <summary>
        /// The folder WELVORO treats as its plugin root. Picks the plugins folder for
        /// the running platform unless an env-var override or a configured path
        /// valid for this platform is supplied.
        /// </summary>
        public string DefaultFolder
        {
            get => ResolveDefaultFolder();
            // The raw value is stored, but the getter may return something else, so a read after a
            // write need not give back what was written.
            set => configuredFolder = value;
        }

        /// <summary>
        /// Precedence is the WELVORO_PLUGINS_DIR variable, then the configured folder if it suits
        /// this OS, then this OS's default, then FallbackFolder. This is recomputed on every read,
        /// so an environment change shows up on the next read.
        /// </summary>
        private string ResolveDefaultFolder()
        {
            // Env-var override wins.
            var envOverride = System.Environment.GetEnvironmentVariable("WELVORO_PLUGINS_DIR");
            // A whitespace-only value is ignored. Any other value is returned untrimmed.
            if (!string.IsNullOrWhiteSpace(envOverride)) return envOverride;

            if (!string.IsNullOrWhiteSpace(configuredFolder) && !WelvoroConfiguration.IsForeignOsPath(configuredFolder))
                // Only trust the stored path when it's valid for the
                // running platform; ignore foreign-OS drive letters
                // (e.g. "Z:\..." on Linux).
                return configuredFolder;

            // Only the running OS's branch can match. If its folder is blank, the code goes to
            // FallbackFolder rather than another OS's folder.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Windows) &&
                !string.IsNullOrWhiteSpace(DefaultFolderWindows))
                return DefaultFolderWindows;

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.OSX) &&
                !string.IsNullOrWhiteSpace(DefaultFolderMac))
                return DefaultFolderMac;

            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Linux) &&
                !string.IsNullOrWhiteSpace(DefaultFolderLinux))
                return DefaultFolderLinux;

            // Returned on every platform when no earlier source gives a folder.
            return FallbackFolder;
        }

        /// <summary>
        /// Additional folders watched for inbound plugin archives.
        /// </summary>
        public System.Collections.Generic.List<string> WatchedFolders
        {
            // Returns the live list, so callers' edits change this configuration.
            get => watchedFolders;
            set => watchedFolders = value;
        }

        /// <summary>
        /// Shadow-copy destination for plugin DLLs.
        /// </summary>
        public string? ShadowCopyFolder
        {
            get => shadowCopyFolder;
            set => shadowCopyFolder = value;
        }
    }
}
