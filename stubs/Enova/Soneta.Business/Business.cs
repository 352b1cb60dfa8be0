// Stand-in for the ERP's Soneta.Business assembly, which can't be had here: only the members the
// LordaNex Enova adapter calls, with rows held in memory and seeded from enova-data.json beside the DLLs.
using System.Text.Json;
using Soneta.Business;
using Soneta.Business.App;

namespace Soneta.Types
{
    public readonly record struct Currency(decimal Value, string Symbol);

    public readonly record struct DoubleCy(decimal Value, string Symbol);

    /// <summary>
    /// A fraction: 0.15 is 15%.
    /// </summary>
    public readonly record struct Percent(decimal Value);

    public readonly record struct Quantity(double Value);
}

namespace Soneta.Core
{
    public enum RodzajPodmiotu
    {
        Krajowy,
        Zagraniczny_WspolnotaUE,
        Zagraniczny,
    }
}

namespace Soneta.Tools
{
    /// <summary>
    /// An edit transaction: what was added in it is kept only if Commit is called before Dispose.
    /// </summary>
    public sealed class Transaction(Action commit, Action rollback) : IDisposable
    {
        private bool _done;

        public void Commit()
        {
            _done = true;
            commit();
        }

        public void Dispose()
        {
            if (!_done)
            {
                _done = true;
                rollback();
            }
        }
    }
}

namespace Soneta.Kasa
{
    public sealed class SumaDokumentu
    {
        public Soneta.Types.Currency NettoCy { get; set; }
    }
}

namespace Soneta.Business
{
    public abstract class Row
    {
        public int ID { get; protected set; }

        protected internal virtual void OnSave(Session session)
        {
        }
    }

    public sealed class Index<T>(IEnumerable<T> rows, Func<T, string> key)
        where T : class
    {
        private readonly List<T> _rows = rows.ToList();

        public T? this[string value] =>
            _rows.FirstOrDefault(row => string.Equals(key(row), value, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class SessionState : IDisposable
    {
        public static SessionState Create() => new();

        public SessionState Attach() => this;

        public void Dispose()
        {
        }
    }

    public sealed class Session(Database database) : IDisposable
    {
        private readonly List<Row> _added = [];
        private readonly List<Row> _committed = [];

        public Database Database { get; } = database;

        public T AddRow<T>(T row)
            where T : Row
        {
            _added.Add(row);
            return row;
        }

        public Soneta.Tools.Transaction Logout(bool editMode) => new(
            () =>
            {
                _committed.AddRange(_added);
                _added.Clear();
            },
            _added.Clear);

        public void Save()
        {
            foreach (var row in _committed)
            {
                row.OnSave(this);
            }

            _committed.Clear();
        }

        public void Dispose()
        {
        }
    }
}

namespace Soneta.Business.App
{
    /// <summary>
    /// The rows of enova-data.json, read by Loader.Load from the installation folder.
    /// </summary>
    public static class InstallationData
    {
        private static JsonElement? _root;

        public static void Load(string folder)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "enova-data.json")));
            _root = document.RootElement.Clone();
        }

        public static List<T> Rows<T>(string section)
        {
            var root = _root ?? throw new InvalidOperationException("Środowisko enova365 nie zostało załadowane.");
            return root.GetProperty(section).Deserialize<List<T>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        }
    }

    public sealed class BusApplication
    {
        private readonly List<Database> _databases = [];

        public static BusApplication Instance { get; } = new();

        public Database? this[string name, bool refresh] => _databases.FirstOrDefault(database => database.Name == name);

        public void Add(Database database, bool save) => _databases.Add(database);

        public void Remove(Database database, bool save) => _databases.Remove(database);
    }

    public class Database
    {
        private readonly Dictionary<string, int> _counters = [];

        public string Name { get; set; } = string.Empty;

        public bool Active { get; set; }

        public Login Login(bool trusted, string operatorName, string password)
        {
            var known = InstallationData.Rows<Operator>("operatorzy")
                .Any(row => row.Nazwa == operatorName && row.Haslo == password);
            if (!Active || !known)
            {
                throw new UnauthorizedAccessException($"Odmowa logowania operatora '{operatorName}' do bazy '{Name}'.");
            }

            return new Login(this);
        }

        /// <summary>
        /// The next number of a counter, starting at 1; counters live as long as the database object.
        /// </summary>
        public int Next(string counter)
        {
            lock (_counters)
            {
                return _counters[counter] = _counters.GetValueOrDefault(counter) + 1;
            }
        }

        private sealed record Operator(string Nazwa, string Haslo);
    }

    public sealed class MsSqlDatabase : Database
    {
        public string? Server { get; set; }

        public string? DatabaseName { get; set; }

        public string? User { get; set; }

        public string? Password { get; set; }

        public bool Trusted { get; set; }

        public bool TrustServerCertificate { get; set; }

        public bool UseConnectionString { get; set; }

        public string? ConnectionString { get; set; }
    }

    public sealed class Login(Database database) : IDisposable
    {
        public Session CreateSession(bool readOnly, bool forceBusinessRelease, string comment) => new(database);

        public void Dispose()
        {
        }
    }
}
