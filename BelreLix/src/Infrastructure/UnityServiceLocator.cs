using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Unity;

namespace MelreTec.Infrastructure
{
    /// <summary>
    /// CommonServiceLocator over a Unity container: every lookup is a resolve in Container.
    /// </summary>
    public class UnityServiceLocator : ServiceLocatorImplBase
    {
        public UnityServiceLocator(IUnityContainer container)
        {
            Container = container;
        }

        /// <summary>
        /// The container that the locator resolves from and that registrations are made in.
        /// </summary>
        public IUnityContainer Container { get; }

        protected override object DoGetInstance(Type serviceType, string key)
            => Container.Resolve(serviceType, key);

        /// <summary>
        /// As in Unity, only the named registrations of the type are returned.
        /// </summary>
        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
            => Container.ResolveAll(serviceType);
    }
}
