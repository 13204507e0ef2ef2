// Stands in for Caliburn.Micro 3: IoC (the service locator the bootstrapper feeds).
using System;

namespace Caliburn.Micro
{
    /// <summary>
    /// Static access to the container; BootstrapperBase.Initialize sets GetInstance.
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

        public static T Get<T>(string key = null)
        {
            return (T)GetInstance(typeof(T), key);
        }
    }
}
