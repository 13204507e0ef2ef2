// Stands in for Caliburn.Micro 3: IoC (the service locator the bootstrapper feeds).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    /// <summary>
    /// Static access to the container; BootstrapperBase.Initialize sets the three functions.
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// Gets an instance by type and key.
        /// </summary>
        public static Func<Type, string, object> GetInstance = (service, key) =>
        {
            throw new InvalidOperationException("IoC is not initialized.");
        };

        /// <summary>
        /// Gets all instances of a type.
        /// </summary>
        public static Func<Type, IEnumerable<object>> GetAllInstances = service =>
        {
            throw new InvalidOperationException("IoC is not initialized.");
        };

        /// <summary>
        /// Injects dependencies into an existing instance.
        /// </summary>
        public static Action<object> BuildUp = instance =>
        {
            throw new InvalidOperationException("IoC is not initialized.");
        };

        public static T Get<T>(string key = null)
        {
            return (T)GetInstance(typeof(T), key);
        }

        public static IEnumerable<T> GetAll<T>()
        {
            return GetAllInstances(typeof(T)).Cast<T>();
        }
    }
}
