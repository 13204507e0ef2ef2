// Stands in for Caliburn.Micro 3: BootstrapperBase.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    /// <summary>
    /// Starts the framework: with an application, installs the UI-thread hook of Execute from its
    /// dispatcher and hooks its Startup and dispatcher exceptions; then takes the assemblies to search
    /// for views, runs Configure and feeds IoC from GetInstance.
    /// </summary>
    public class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }
            _isInitialized = true;

            if (_useApplication)
            {
                StartWithApplication();
            }
            foreach (Assembly assembly in SelectAssemblies())
            {
                if (!ViewLocator.Assemblies.Contains(assembly))
                {
                    ViewLocator.Assemblies.Add(assembly);
                }
            }

            Configure();
            IoC.GetInstance = GetInstance;
        }

        /// <summary>
        /// Marshals Execute through the application's dispatcher and hooks its events. Kept in its
        /// own method so that a bootstrapper without an application reaches no WPF type here.
        /// </summary>
        private void StartWithApplication()
        {
            Execute.InitializeWithDispatcher();
            Application application = Application.Current;
            application.Startup += OnStartup;
            application.DispatcherUnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// The assemblies searched for views; by default the bootstrapper's own.
        /// </summary>
        protected virtual IEnumerable<Assembly> SelectAssemblies()
        {
            return new[] { GetType().Assembly };
        }

        /// <summary>
        /// Sets up the container.
        /// </summary>
        protected virtual void Configure()
        {
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            return new[] { Activator.CreateInstance(service) };
        }

        protected virtual void BuildUp(object instance)
        {
        }

        /// <summary>
        /// Called on Application.Startup.
        /// </summary>
        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        /// <summary>
        /// Called on unhandled exceptions of the application's dispatcher.
        /// </summary>
        protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
        }
    }
}
