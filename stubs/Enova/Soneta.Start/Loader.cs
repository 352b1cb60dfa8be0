// Stand-in for the ERP's Soneta.Start assembly (see Soneta.Business): loading the installation means
// reading enova-data.json from the folder of these DLLs.
using Soneta.Business.App;

namespace Soneta.Start;

public sealed class Loader
{
    private static readonly List<string> Errors = [];
    private string _folder = AppContext.BaseDirectory;

    public bool WithUI { get; set; }

    public bool WithNet { get; set; }

    public bool WithExtra { get; set; }

    public bool WithExtensions { get; set; }

    public bool CheckWinForms { get; set; }

    public static List<string> GetListOfErrors() => [.. Errors];

    public void UseCurrentDllsAsInstallation(bool value)
    {
        if (value)
        {
            _folder = Path.GetDirectoryName(typeof(Loader).Assembly.Location)!;
        }
    }

    public void Load()
    {
        Errors.Clear();
        try
        {
            InstallationData.Load(_folder);
        }
        catch (Exception exception)
        {
            Errors.Add(exception.Message);
        }
    }
}
