using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Common;
using MelreTec.Infrastructure;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.View.Shell;
using MelreTec.ViewModel;
using MelreTec.ViewModel.DataSelectionWorkflow;
using MelreTec.ViewModel.FilterWorkflow;
using MelreTec.ViewModel.Shell;
using MelreTec.ViewModel.SummaryWorkflow;
using BelreLix;
using Unity;
using Unity.Lifetime;

/// <summary>
/// Main bootstrapper class to overrride the CaliburnMicro framework
/// IoC Container. We are using Unity IoC framework
/// Application Name space : BelreLix
/// </summary>
namespace BelreLix
{
    /// <summary>
    /// Build bootstrapper.
    /// </summary>
    public class MelreTecBootstrapper : BootstrapperBase
    {
        public MelreTecBootstrapper(bool useApplication = true) : base(useApplication)
        {
            // Initialize runs Configure and SelectAssemblies, so all container registrations are
            // made during construction.
            Initialize();
        }

        public MelreTecBootstrapper() : this(true)
        {
        }

        /// <summary>
        /// All IoC container bindings need to be configured
        /// here.
        /// </summary>
        protected override void Configure()
        {
            StartupTimingLog.Mark("Bootstrapper configuring");

            // Create a Binding for M-V-VM, a default naming convention of appending "View" to the end of the view's name
            string[] suffixes = { string.Empty, ".Shell" };

            // Maps, for example, MelreTec.ViewModel.Shell.ShellViewModel to
            // MelreTec.View.Shell.ShellView, and MelreTec.ViewModel.X to MelreTec.View.X.
            foreach (string suffix in suffixes)
            {
                ViewLocator.AddNamespaceMapping(
                    $"MelreTec.ViewModel{suffix}",
                    $"MelreTec.View{suffix}",
                    "View");
            }

            // Assumes the locator is a UnityServiceLocator. Any other type makes this cast throw
            // InvalidCastException.
            var unityContainer = ((UnityServiceLocator)MelreTecServiceLocator.Current).Container;

            // Registrations without a lifetime manager are transient in Unity: each resolve builds
            // a new instance.
            unityContainer.RegisterType<IApplicationMenuViewModel, ApplicationMenuViewModel>();
            unityContainer.RegisterType<IDataSelectionWorkflowViewModel, DataSelectionWorkflowViewModel>();
            unityContainer.RegisterType<IMeasurementDataGridViewModel, MeasurementDataGridViewModel>();
            unityContainer.RegisterType<IFilterSettingsViewModel, FilterSettingsViewModel>();
            unityContainer.RegisterType<IReprocessSettingsViewModel, ReprocessSettingsViewModel>();
            unityContainer.RegisterType<IPlotConfigurationViewModel, PlotConfigurationViewModel>();
            unityContainer.RegisterType<ISummaryDataGridViewModel, SummaryDataGridViewModel>();
            unityContainer.RegisterType<IDataRepository, DataRepository>();
            // ContainerControlledLifetimeManager keeps one instance per container, so the
            // repository prepared below is the one later resolves receive.
            unityContainer.RegisterType<IAuditRepository, AuditRepository>(new ContainerControlledLifetimeManager());
            unityContainer.RegisterType<IWindowManager, WindowManager>(new ContainerControlledLifetimeManager());
            unityContainer.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            unityContainer.RegisterType<IDataMapper, DataMapper>(new ContainerControlledLifetimeManager());
            unityContainer.RegisterType<IAnalysisService, AnalysisService>(new ContainerControlledLifetimeManager());
            unityContainer.RegisterType<IBusyService, BusyService>(new ContainerControlledLifetimeManager());
            unityContainer.RegisterType<ILicenseService, LicenseService>(new ContainerControlledLifetimeManager());
            unityContainer.RegisterType<IDialogService, DialogService>(new ContainerControlledLifetimeManager());
            StartupTimingLog.Mark("Container configured");

            // Make sure the audit database exists once, on a synchronous call,
            // before the shell is built.
            unityContainer.Resolve<IAuditRepository>().EnsureDatabaseExists();
            StartupTimingLog.Mark("Audit database ready");
        }

        /// <summary>
        /// Override to tell the framework where to find assemblies
        /// to inspect for views, ... service Etc
        /// </summary>
        protected override IEnumerable<Assembly> SelectAssemblies()
        {
            // Caliburn searches only these assemblies for views and view models. ShellView's
            // assembly must be listed for the shell views to be found.
            return new[]
            {
                Assembly.GetExecutingAssembly(),
                Assembly.GetAssembly(typeof(ShellView))
            };
        }

        /// <summary>
        /// Unity's BuildUp injects dependencies into an instance created outside the container.
        /// </summary>
        protected override void BuildUp(object instance)
            => ServiceLocator.Current.GetInstance<IUnityContainer>().BuildUp(instance);


        /// <summary>
        /// Override to tell the framework how to get instances of all registered
        /// <paramref name="service"/>
        /// </summary>
        /// <param name="service">Service to locate</param>
        protected override IEnumerable<object> GetAllInstances(Type service)
            => ServiceLocator.Current.GetAllInstances(service);

        /// <summary>
        /// Override to tell the framework how to locate services and ViewModel instances.
        /// </summary>
        /// <param name="service">Service being located</param>
        /// <param name="key">key to look up</param>
        protected override object GetInstance(Type service, string key)
            => ServiceLocator.Current.GetInstance(service, key);

        /// <summary>
        /// Override to perform post configuration 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            StartupTimingLog.Mark("Startup handlers running");
            // ShellViewModel is resolved by concrete type, with no registration above. A null key
            // asks for the default registration.
            var workflowsViewModel = IoC.GetInstance(typeof(ShellViewModel), null);
            StartupTimingLog.Mark("Shell view model built");
            // ShowWindow opens the shell without blocking, so startup returns once the window is
            // shown.
            IoC.Get<IWindowManager>().ShowWindow(workflowsViewModel);
            StartupTimingLog.Mark("Window.Show returned");
        }

        protected override void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Left empty on purpose: unhandled dispatcher exceptions are reported
            // by App.AppDispatcherUnhandledException.
        }
    }
}
