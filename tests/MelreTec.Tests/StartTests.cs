using System;
using System.IO;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Infrastructure;
using MelreTec.Repositories;
using MelreTec.Services;
using Unity;
using Unity.Lifetime;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// Job 1, the start. MelreTecBootstrapper cannot be loaded on plain .NET: its OnStartup override
    /// names WPF's StartupEventArgs, so the runtime needs PresentationFramework to load the class. The
    /// test therefore makes the registrations of its Configure in MelreTecServiceLocator's container
    /// and resolves the services ShellViewModel takes from CommonServiceLocator. Tests that set the
    /// locator's provider share this collection, so they do not run at the same time.
    /// </summary>
    [Collection("ServiceLocator")]
    public class StartTests
    {
        [Fact]
        public void ServiceLocatorAnswersTheShellServicesFromOneContainer()
        {
            IUnityContainer container = ((UnityServiceLocator)MelreTecServiceLocator.Current).Container;
            // As MelreTecBootstrapper.Configure registers them.
            container.RegisterType<IDataRepository, DataRepository>();
            container.RegisterType<IAuditRepository, AuditRepository>(new ContainerControlledLifetimeManager());
            container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDataMapper, DataMapper>(new ContainerControlledLifetimeManager());
            container.RegisterType<IAnalysisService, AnalysisService>(new ContainerControlledLifetimeManager());
            container.RegisterType<IBusyService, BusyService>(new ContainerControlledLifetimeManager());
            container.RegisterType<ILicenseService, LicenseService>(new ContainerControlledLifetimeManager());
            container.RegisterType<IDialogService, DialogService>(new ContainerControlledLifetimeManager());
            container.Resolve<IAuditRepository>().EnsureDatabaseExists();

            IServiceLocator locator = ServiceLocator.Current;

            Assert.Same(MelreTecServiceLocator.Current, locator);
            // The bootstrapper's BuildUp asks the locator for the container itself.
            Assert.Same(container, locator.GetInstance<IUnityContainer>());
            string auditDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MelreTec Clariti", "audit", "audit.db");
            Assert.True(File.Exists(auditDb));
            IAuditRepository audit = locator.GetInstance<IAuditRepository>();
            Assert.Same(audit, locator.GetInstance<IAuditRepository>());
            Assert.True(audit.GetLatestAuditEventId() >= 0);
            Assert.IsType<DataRepository>(locator.GetInstance<IDataRepository>());
            Assert.NotSame(locator.GetInstance<IDataRepository>(), locator.GetInstance<IDataRepository>());
            Assert.IsType<AnalysisService>(locator.GetInstance<IAnalysisService>());
            Assert.IsType<LicenseService>(locator.GetInstance<ILicenseService>());
            Assert.Same(locator.GetInstance<IEventAggregator>(), locator.GetInstance<IEventAggregator>());
            Assert.IsType<DialogService>(locator.GetInstance<IDialogService>());
            Assert.IsType<BusyService>(locator.GetInstance<IBusyService>());
        }
    }
}
