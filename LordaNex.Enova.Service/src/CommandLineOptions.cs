/*
 * Turns the process arguments into a configuration file path and a check-only flag, starting from
 * config/enova.json under the application's base directory and throwing on any unknown argument.
 */
namespace LordaNex.Enova.Service;

internal sealed record CommandLineOptions(
    string ConfigurationPath,
    bool CheckConfigurationOnly)
{
    public static CommandLineOptions Parse(string[] args)
    {
        var configurationPath = Path.Combine(AppContext.BaseDirectory, "config", "enova.json");
        var checkOnly = false;

        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--config":
                    // The pre-increment consumes the next argument as the path, so a trailing or
                    // blank value fails.
                    if (++index >= args.Length || string.IsNullOrWhiteSpace(args[index]))
                    {
                        throw new Configuration.ConfigurationException("Argument --config wymaga ścieżki.");
                    }
                    // A relative path resolves against the current working directory, not the base
                    // directory.
                    configurationPath = Path.GetFullPath(args[index]);
                    break;
                case "--check-config":
                    checkOnly = true;
                    break;
                default:
                    throw new Configuration.ConfigurationException($"Nieznany argument: {args[index]}");
            }
        }

        return new CommandLineOptions(configurationPath, checkOnly);
    }
}
