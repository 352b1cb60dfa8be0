/*
 * Checks that an Enova installation folder, four required Soneta libraries and an adapter module
 * exist, then makes the Enova assemblies loadable so the adapter can be loaded. The constructor
 * validates the files, adds a Resolving handler to the default load context and puts the Enova
 * folder in PATH. Load() loads the adapter module and creates its one exported concrete
 * IErpOrderAdapter implementation. Dispose() removes the handler. Until Dispose runs, the handler
 * serves every failed assembly lookup in the process.
 */
using System.Reflection;
using System.Runtime.Loader;
using LordaNex.Sync.Contracts;

namespace LordaNex.Enova.Service.Runtime;

public sealed class EnovaAdapterLoader : IDisposable
{
    /// <summary>
    /// ValidateFiles looks for each of these in the Enova folder and throws once, naming every file
    /// that is missing.
    /// </summary>
    private static readonly string[] RequiredAssemblies =
    [
        "Soneta.Start.dll",
        "Soneta.Business.dll",
        "Soneta.Handel.dll",
        "Soneta.CRM.dll"
    ];

    private readonly string _enovaPath;
    private readonly string _adapterPath;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Keyed by simple assembly name, ignoring case, so each name is loaded from disk at most once;
    /// _syncRoot guards it because Resolving can fire on several threads.
    /// </summary>
    private readonly Dictionary<string, Assembly> _resolved = new(StringComparer.OrdinalIgnoreCase);

    public EnovaAdapterLoader(string enovaPath, string? adapterPath = null)
    {
        _enovaPath = Path.GetFullPath(enovaPath);
        _adapterPath = Path.GetFullPath(
            adapterPath ?? Path.Combine(AppContext.BaseDirectory, "adapters", "LordaNex.Enova.Adapter.dll"));

        // Validation runs before the handler is registered, so a constructor that throws leaves no
        // handler attached.
        ValidateFiles();
        AssemblyLoadContext.Default.Resolving += ResolveAssembly;

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // The Enova folder is put at the front of the process PATH, and only if it is not already
        // one of the entries (case-insensitive), so repeated construction does not keep growing
        // PATH.
        if (!path.Split(Path.PathSeparator).Contains(_enovaPath, StringComparer.OrdinalIgnoreCase))
            Environment.SetEnvironmentVariable("PATH", $"{_enovaPath}{Path.PathSeparator}{path}");
    }

    public IErpOrderAdapter Load()
    {
        var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(_adapterPath);
        // SingleOrDefault throws if two or more exported concrete types implement the interface;
        // finding none yields null, which is handled below.
        var type = assembly.GetExportedTypes()
            .SingleOrDefault(type => !type.IsAbstract && typeof(IErpOrderAdapter).IsAssignableFrom(type));

        if (type is null)
            throw new InvalidOperationException(
                $"W module '{_adapterPath}' nie znaleziono implementacji {nameof(IErpOrderAdapter)}.");

        // Activator.CreateInstance needs a public parameterless constructor on the adapter type.
        return (IErpOrderAdapter)(Activator.CreateInstance(type) ??
            throw new InvalidOperationException($"Nie można utworzyć adaptera '{type.FullName}'."));
    }

    public void Dispose() => AssemblyLoadContext.Default.Resolving -= ResolveAssembly;

    private Assembly? ResolveAssembly(AssemblyLoadContext context, AssemblyName assemblyName)
    {
        var name = assemblyName.Name;
        if (string.IsNullOrWhiteSpace(name))
            return null;

        lock (_syncRoot)
        {
            if (_resolved.TryGetValue(name, out var cached))
                return cached;

            var adapterFolder = Path.GetDirectoryName(_adapterPath)!;
            // The adapter's own folder is checked before the Enova folder, so a copy placed beside
            // the adapter takes precedence.
            var candidate = new[]
            {
                Path.Combine(adapterFolder, name + ".dll"),
                Path.Combine(_enovaPath, name + ".dll")
            }.FirstOrDefault(File.Exists);

            if (candidate is null)
                return null;

            var loaded = context.LoadFromAssemblyPath(candidate);
            _resolved[name] = loaded;
            return loaded;
        }
    }

    private void ValidateFiles()
    {
        if (!Directory.Exists(_enovaPath))
            throw new DirectoryNotFoundException("Nie znaleziono katalogu instalacji Enovy: " + _enovaPath);

        if (!File.Exists(_adapterPath))
            throw new FileNotFoundException("Nie znaleziono modułu adaptera Enovy.", _adapterPath);

        var missing = RequiredAssemblies
            .Where(file => !File.Exists(Path.Combine(_enovaPath, file)))
            .ToArray();

        if (missing.Length > 0)
            throw new FileNotFoundException(
                "W katalogu Enovy brakuje wymaganych bibliotek: " + string.Join(", ", missing));
    }
}
