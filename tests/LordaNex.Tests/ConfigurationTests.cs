/*
 * Checks how both services read their command lines and settings files. Unknown switches, missing
 * or blank values, missing, empty or malformed JSON and invalid setting values are each refused
 * with the service's own configuration exception. Settings are loaded from throwaway files written
 * by Write. The Enova settings are also resolved against environment variables after loading.
 */
using LordaNex.Enova.Service;
using LordaNex.Enova.Service.Configuration;
using LordaNex.Optima.Service.Configuration;
using LordaNex.Sync.Service;

namespace LordaNex.Tests;

public class CommandLineTests
{
    [Fact]
    public void ServiceCommandLine_ReadsSwitchesAndRefusesWhatItDoesNotKnow()
    {
        // Both the dash and the slash forms of a switch are read here. The relative x.json after
        // --config comes back as an absolute path, and the two true flags in the expected record
        // come from the switches around it.
        var command = ServiceCommandLine.Parse(["--check-config", "--verbose", "/noverbose", "--debug", "--config", "x.json"], "optima.json");

        Assert.Equal(new ServiceCommandLine(Path.GetFullPath("x.json"), true, true), command);
        // With no arguments, the path falls back to the given default file name inside a config
        // folder beside the running assembly.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "config", "optima.json"), ServiceCommandLine.Parse([], "optima.json").ConfigurationPath);
        // When --config is the last argument it has no value, and a whitespace value counts as
        // none. Both cases are refused rather than falling back to the default path.
        Assert.Throws<ServiceConfigurationException>(() => ServiceCommandLine.Parse(["--config"], "optima.json"));
        Assert.Throws<ServiceConfigurationException>(() => ServiceCommandLine.Parse(["--config", " "], "optima.json"));
        // An unknown switch is refused, and the message names it.
        Assert.Contains("--nope", Assert.Throws<ServiceConfigurationException>(() => ServiceCommandLine.Parse(["--nope"], "optima.json")).Message);
    }

    [Fact]
    public void EnovaCommandLineOptions_ReadSwitchesAndRefuseWhatTheyDoNotKnow()
    {
        Assert.Equal(new CommandLineOptions(Path.GetFullPath("e.json"), true), CommandLineOptions.Parse(["--config", "e.json", "--check-config"]));
        Assert.Throws<ConfigurationException>(() => CommandLineOptions.Parse(["--check-config", "--config"]));
        // --verbose is accepted by the Optima parser above but refused here, so the two parsers
        // accept different sets of switches.
        Assert.Throws<ConfigurationException>(() => CommandLineOptions.Parse(["--verbose"]));
    }
}

public class SettingsTests
{
    [Fact]
    public void OptimaSettings_RefuseMissingEmptyAndBrokenFilesAndListEveryInvalidSetting()
    {
        // Every field here is null, empty or zero, so Load has to collect all the problems rather
        // than stop at the first one.
        var invalid = Assert.Throws<ServiceConfigurationException>(() => OptimaServiceSettings.Load(Write("""{ "optima": { "password": null, "documentDefinition": "", "defaultWarehouseId": 0 }, "sql": { "commandTimeoutSeconds": 0 }, "wamp": { "reconnectDelaySeconds": 0 } }""")));

        Assert.StartsWith("Nie znaleziono pliku konfiguracji", Assert.Throws<ServiceConfigurationException>(() => OptimaServiceSettings.Load("/nope/optima.json")).Message);
        Assert.Equal("Plik konfiguracji jest pusty.", Assert.Throws<ServiceConfigurationException>(() => OptimaServiceSettings.Load(Write("null"))).Message);
        Assert.StartsWith("Niepoprawny JSON", Assert.Throws<ServiceConfigurationException>(() => OptimaServiceSettings.Load(Write("{ portal: "))).Message);
        // Each invalid setting is reported on its own line, so the line count is the number of
        // problems found.
        Assert.Equal(11, invalid.Message.Split(Environment.NewLine).Length);
        // A section given as JSON null is reported in a message that mentions null, not by a null
        // reference failure.
        Assert.Contains("null", Assert.Throws<ServiceConfigurationException>(() => OptimaServiceSettings.Load(Write("""{ "sql": null }"""))).Message);
    }

    [Fact]
    public void EnovaSettings_RefuseBadFilesListEveryInvalidSettingAndNeedTheirVariables()
    {
        var invalid = Assert.Throws<ConfigurationException>(() => ServiceSettings.Load(Write("""{ "wamp": { "reconnectDelaySeconds": 0 }, "enova": { "passwordEnvironmentVariable": "", "documentDefinition": "" }, "sql": { "connectionStringEnvironmentVariable": "", "commandTimeoutSeconds": -1 } }""")));
        // Load succeeds even though TEST_UNSET_PASSWORD is not set, because environment variables
        // are read only by ResolveRuntimeSettings. PATH serves as a connection string variable
        // that is normally set in a test environment.
        var settings = ServiceSettings.Load(Write("""{ "portal": "p", "wamp": { "serverUrl": "ws://x" }, "enova": { "installationPath": "e", "database": "D", "operator": "O", "passwordEnvironmentVariable": "TEST_UNSET_PASSWORD", "saveMode": "Approved" }, "sql": { "connectionStringEnvironmentVariable": "PATH" } }"""));

        Assert.Throws<ConfigurationException>(() => ServiceSettings.Load("/nope/enova.json"));
        Assert.Equal("Plik konfiguracji jest pusty.", Assert.Throws<ConfigurationException>(() => ServiceSettings.Load(Write("null"))).Message);
        Assert.StartsWith("Niepoprawny JSON", Assert.Throws<ConfigurationException>(() => ServiceSettings.Load(Write("["))).Message);
        Assert.Equal(10, invalid.Message.Split(Environment.NewLine).Length);
        Assert.Contains("null", Assert.Throws<ConfigurationException>(() => ServiceSettings.Load(Write("""{ "wamp": null }"""))).Message);
        // Resolving is the step that fails, and its message names the missing variable.
        Assert.Contains("TEST_UNSET_PASSWORD", Assert.Throws<ConfigurationException>(settings.ResolveRuntimeSettings).Message);
    }

    private static string Write(string json)
    {
        // Each call writes into a fresh temporary directory, so files from different tests never
        // overwrite each other.
        var path = Path.Combine(Stack.TempDirectory(), "settings.json");
        File.WriteAllText(path, json);
        return path;
    }
}
