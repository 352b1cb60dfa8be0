namespace LordaNex.Sync.Service
{
    using System;
    using System.IO;

    /// <summary>
    /// Service command line switches parsed from startup.
    /// </summary>
    /// <param name="ConfigurationPath">
    /// Configuration appsetting file to use during startup, defaults to the file in the config folder next to the assembly.
    /// </param>
    /// <param name="CheckConfigurationOnly">
    /// Check configuration only and exit.
    /// </param>
    /// <param name="VerboseLogging">
    /// Optional verbose logging for diagnostics.
    /// </param>
    public sealed record ServiceCommandLine(string ConfigurationPath, bool CheckConfigurationOnly, bool VerboseLogging)
    {
        /// <summary>
        /// Parses the startup arguments.
        /// </summary>
        /// <param name="args">
        /// The command line arguments.
        /// </param>
        /// <param name="defaultConfigurationFile">
        /// The configuration file name used when no --config switch is given.
        /// </param>
        public static ServiceCommandLine Parse(string[] args, string defaultConfigurationFile)
        {
            var configurationPath = Path.Combine(AppContext.BaseDirectory, "config", defaultConfigurationFile);
            var checkConfigurationOnly = false;
            var verboseLogging = false;

            for (var index = 0; index < args.Length; index++)
            {
                switch (args[index])
                {
                    case "--config":
                        index++;
                        if (index >= args.Length || string.IsNullOrWhiteSpace(args[index]))
                        {
                            throw new ServiceConfigurationException("Argument --config wymaga ścieżki.");
                        }

                        configurationPath = Path.GetFullPath(args[index]);
                        break;
                    case "--check-config":
                        checkConfigurationOnly = true;
                        break;
                    case "/verbose":
                    case "/debug":
                    case "--debug":
                    case "--verbose":
                        verboseLogging = true;
                        break;
                    case "/nodebug":
                    case "/noverbose":
                    case "--no-debug":
                    case "--no-verbose":
                        verboseLogging = false;
                        break;
                    default:
                        throw new ServiceConfigurationException("Nieznany argument: " + args[index]);
                }
            }

            return new ServiceCommandLine(configurationPath, checkConfigurationOnly, verboseLogging);
        }
    }
}
