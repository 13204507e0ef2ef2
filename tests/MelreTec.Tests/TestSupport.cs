using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Repositories;
using MelreTec.Services;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>A subscriber that keeps the messages of one type it is handed.</summary>
    internal sealed class Recorder<T> : IHandle<T>
    {
        public readonly List<T> Messages = new List<T>();

        public void Handle(T message) => Messages.Add(message);
    }

    /// <summary>Keeps the audit events in memory instead of the machine-wide audit database.</summary>
    internal sealed class MemoryAudit : IAuditRepository
    {
        public readonly List<(string Type, string Description)> Events = new List<(string, string)>();

        public List<string> EventTypes => Events.Select(e => e.Type).ToList();

        public void EnsureDatabaseExists() { }
        public void CloseConnection() { }
        public void AddAuditEvent(string eventType, string userName, string description, string additionalInfo = null) => Events.Add((eventType, description));
        public void AddAuditEvents(IEnumerable<(string EventType, string Description)> events, string userName) => Events.AddRange(events);
        public System.Data.DataTable GetAuditEvents(DateTime startDate, DateTime endDate, string eventType = null, int limit = 0, int offset = 0, int maxId = 0) => new System.Data.DataTable();
        public int GetAuditEventCount(DateTime startDate, DateTime endDate, string eventType = null, int maxId = 0) => Events.Count;
        public int GetLatestAuditEventId() => Events.Count;
    }

    /// <summary>The services the view models resolve through CommonServiceLocator.</summary>
    internal sealed class Locator : ServiceLocatorImplBase
    {
        private readonly Dictionary<Type, object> _services;

        private Locator(Dictionary<Type, object> services) => _services = services;

        protected override object DoGetInstance(Type serviceType, string key) => _services[serviceType];

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => new[] { _services[serviceType] };

        /// <summary>Sets a locator with an in-memory audit trail, the analysis service and the busy service.</summary>
        public static MemoryAudit UseServices(IAnalysisService analysisService = null)
        {
            var audit = new MemoryAudit();
            var services = new Dictionary<Type, object>
            {
                [typeof(IAuditRepository)] = audit,
                [typeof(IAnalysisService)] = analysisService ?? new AnalysisService(),
                [typeof(IBusyService)] = new BusyService(),
            };
            ServiceLocator.SetLocatorProvider(() => new Locator(services));
            return audit;
        }

        /// <summary>Runs a command whose last step closes its window; only that step may fail here.</summary>
        public static void ExecuteUpToWindowClose(System.Windows.Input.ICommand command)
        {
            var error = Record.Exception(() => command.Execute(null));
            Assert.True(error == null || error is FileNotFoundException, error?.ToString());
        }
    }

    /// <summary>A temp folder for the test's own files, removed afterwards.</summary>
    public abstract class TempFolderTests : IDisposable
    {
        protected readonly string _folder = Path.Combine(Path.GetTempPath(), "melretec-tests-" + Guid.NewGuid().ToString("N"));

        protected TempFolderTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public virtual void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
